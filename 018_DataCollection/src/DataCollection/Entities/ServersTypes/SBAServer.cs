namespace DataCollection.Entities.ServersTypes
{
    public class SBAServer : ServerTypeBase
    {
        public SBAServer() : base()
        {
            UserAgent = "python-requests/2.10.0";
            Timeout = 1800000;
            CartificatePath = "cert.pem";
        }

        public override void DynamicComfiguration()
        {
            URL = Settings.Policy.Instance.InternalInfo.SBAURI;
        }
    }
}
