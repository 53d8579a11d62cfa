namespace VD.Core.Integration
{
    /// <summary>
    /// The YouTube account the video search signs in with.
    /// </summary>
    public class YouTubeIntegrationOption : CommonIntegrationOption
    {
        public string Username
        {
            get
            {
                logger.Trace("Username GET");
                return GetParameter<string>("Username");
            }
            set
            {
                logger.Trace("Username SET");
                SetParameter("Username", value);
            }
        }

        public string Password
        {
            get
            {
                logger.Trace("Password GET");
                return GetParameter<string>("Password");
            }
            set
            {
                logger.Trace("Password SET");
                SetParameter("Password", value);
            }
        }

        /// <summary>
        /// The search signs in only when both a user name and a password are stored.
        /// </summary>
        public bool IsAuthorizable
        {
            get { return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password); }
        }
    }
}
