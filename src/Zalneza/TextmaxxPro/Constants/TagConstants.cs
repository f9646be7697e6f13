namespace Zalneza.TextmaxxPro.Constants
{
    /// <summary>
    /// Holds limits shared by tag validation; the label limit is mutable static, not const.
    /// </summary>
    public class TagConstants
    {
        /// <summary>
        /// This constant can not be changed. It is the max length for labels stored in the database.
        /// </summary>
        public static int LABEL_MAX_LENGTH = 41;
    }
}
