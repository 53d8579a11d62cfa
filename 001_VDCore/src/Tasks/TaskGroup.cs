// Class for composite tassks

using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace VD.Core.Tasks
{
	public class TaskGroup : ObservableCollection<Task>
	{
		public TaskGroup ()
		{
		}
		
		/// <summary>
		/// Checks in this order: all Ended, any EndedWithError, any Canceled, all NeedToPrepare,
		/// else Downloading; an empty group reports Ended, and one errored task outweighs canceled
		/// ones.
		/// </summary>
		public Task.TaskStatus Status
		{
			get {
				if (this.Count(t => t.Status == Task.TaskStatus.Ended) == this.Count)
					return Task.TaskStatus.Ended;
				    
				if (this.Count(t => t.Status == Task.TaskStatus.EndedWithError) > 0)
					return Task.TaskStatus.EndedWithError;
				
				if (this.Count(t => t.Status == Task.TaskStatus.Canceled) >0)
					return Task.TaskStatus.Canceled;
				
				if (this.Count(t => t.Status == Task.TaskStatus.NeedToPrepare) == this.Count)
					return Task.TaskStatus.NeedToPrepare;
				
				return Task.TaskStatus.Downloading;
			}
		}
		
		/// <summary>
		/// Each caption is prefixed with a backslash and space, so tasks A and B give "\ A\ B"; an
		/// empty group gives an empty string.
		/// </summary>
		public string GroupCaption
		{
			get
			{
				string groupCaption = string.Empty;
				foreach (var lTask in this) {
					groupCaption = groupCaption + @"\ " + lTask.Caption;
				}
				
				return groupCaption;
			}
		}
	}
}
