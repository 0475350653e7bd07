/*
 * Session records: one ties a user connection to its binding, and one is built from agent reports,
 * with its binding type and model filled in later from bound adapters.
 */
namespace ObviVo.Objects
{
    public class AdapterSessionInfo
    {
        public string BindingID { get; set; }
        public string ChannelID { get; set; }
        public string SessionKey { get; set; }
        public string Connectionkey { get; set; }
        public string UserName { get; set; }
    }

    public class AdminSessionInfo
    {
        public string ChannelID { get; set; }
        public string SessionKey { get; set; }
        public string BindingID { get; set; }
        public string BindingType { get; set; }
        public string BindingModel { get; set; }
    }
}
