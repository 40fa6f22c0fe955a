/*
 * Server settings for uploads to the ZA endpoint. The constructor sets the user name and password
 * from GetCredentials, along with the ZA user agent, timeout and content type.
 * DynamicComfiguration then takes the URL from Policy.Instance.InternalInfo, which stays null
 * until a Policy Init or reload method has loaded it.
 */
using System;
using DataCollection.Entities.ServersTypes;
using DataCollection.Const;
using DataCollection.Settings;
using DataCollection.Connectors;

namespace DataCollection.ServersTypes
{
    public class EvnoNiaServer : ServerTypeBase
    {
        public EvnoNiaServer()
            : base() 
        {

            string credentials = GetCredentials();
            // The split happens at the first colon. For "ab:c:d", the user name is "ab" and the
            // password "c:d", so only the user name must be free of colons.
            int IndexOfUserNameAndPassword = credentials.IndexOf(':');
            UserName = credentials.Substring(0, IndexOfUserNameAndPassword);
            Password = credentials.Substring(IndexOfUserNameAndPassword + 1, credentials.Length - (IndexOfUserNameAndPassword + 1));
            UserAgent = Constants.ZAUserAgent;
            Timeout = Constants.ZARequestTimeOutMS;
            ContentType = Constants.ZAContentType;
        }

        public override void DynamicComfiguration()
        {
            URL = Policy.Instance.InternalInfo.ZAURI;
        }

        private string GetCredentials()
        {
            // Starting from null works because string concatenation treats null as empty; only an
            // empty input would return null.
            string res = null;
            string pokemon = @"<user>@<password>";

            // Each ASCII letter is rotated 13 places within its case ('a' becomes 'n', 'n' becomes
            // 'a', 'Z' becomes 'M'). '@' becomes the ':' the constructor splits on, and every
            // other character passes through unchanged.
            foreach (char ch in pokemon)
            {
                char c = ch;
                if (c >= 'a' && c <= 'z')
                    c = (char)((c - 'a' + 13) % 26 + 'a');
                else if (c >= 'A' && c <= 'Z')
                    c = (char)((c - 'A' + 13) % 26 + 'A');
                else if(c == '@')
                {
                    c = ':';
                }
                res += c.ToString();
            }
            return res;
        }
    }
}
