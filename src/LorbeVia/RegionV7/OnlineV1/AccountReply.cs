namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    // An HTTP answer as the account reads it: error statuses come back here, not as exceptions.
    public sealed class AccountReply
    {
        public int status;
        public string body;
    }
}
