/*
 * Configures the SBA destination: a fixed user agent, timeout and cert.pem certificate resource at
 * construction, with the URL read from policy at each upload.
 */
namespace DataCollection.Entities.ServersTypes
{
    public class SBAServer : ServerTypeBase
    {
        public SBAServer() : base()
        {
            UserAgent = Const.Constants.CPUserAgent;
            Timeout = Const.Constants.CPRequestTimeOutMS;
            CartificatePath = "cert.pem";
        }

        public override void DynamicComfiguration()
        {
            URL = Settings.Policy.Instance.InternalInfo.SBAURI;
        }
    }
}
