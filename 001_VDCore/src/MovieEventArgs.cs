/*
 * Event data that carries one MovieInfo, which can be replaced after construction.
 */
namespace VD.Core
{
    public class MovieEventArgs
    {
        public MovieInfo Info { get; set; }

        public MovieEventArgs(MovieInfo info)
        {
            Info = info;
        }
    }
}
