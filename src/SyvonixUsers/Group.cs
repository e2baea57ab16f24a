namespace SyvonixUsers
{
    /// <summary>
    /// A group of users.
    /// </summary>
    public class Group
    {
        /// <summary>
        /// How the concurrent users of a group are limited (AV_Groups.DisableConcurrentUsers).
        /// </summary>
        public enum eConcurrentType
        {
            GroupSetting = 0
        }

        /// <summary>
        /// Marks a user's default setting that follows the group's settings.
        /// </summary>
        public enum eDefaultSettingType
        {
            GroupSettings = -1
        }
    }
}
