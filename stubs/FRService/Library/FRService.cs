// Stand-in for FRService.Library, the client of the file-reputation cloud: answers from a local
// list, the file named by appSettings "FRService.HashList" (by default reputation.txt beside the
// program), one hash and its FileClassification a line ("<md5> GoodFile"); '#' starts a comment.
// A hash not in the list is Unknown. The certificate check is Authenticode's, through Mono.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using FR.Entities.Core;
using FR.Entities.DTOs;
using ReputationProvider.Entities.TC.Enum;

namespace FRService.Library
{
    public interface IFRService
    {
        bool HasTrustedCertificate(string path);
        FileReputationInfoDTO GetFileReputation(string md5);
    }

    public class FRService : IFRService
    {
        private static readonly Regex Md5 = new Regex("^[0-9a-fA-F]{32}$");

        public static string HashList
        {
            get
            {
                return ConfigurationManager.AppSettings["FRService.HashList"]
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reputation.txt");
            }
        }

        public bool HasTrustedCertificate(string path)
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                using (var chain = new X509Chain())
                {
                    return chain.Build(certificate);
                }
            }
            catch (Exception)
            {
                // Missing, unreadable or unsigned.
                return false;
            }
        }

        public FileReputationInfoDTO GetFileReputation(string md5)
        {
            if (md5 == null || !Md5.IsMatch(md5))
            {
                return new FileReputationInfoDTO { ResponseCode = ResponseCode.InvalidParams };
            }
            FileClassification classification;
            if (!Read().TryGetValue(md5.ToLowerInvariant(), out classification))
            {
                classification = FileClassification.Unknown;
            }
            return new FileReputationInfoDTO { ResponseCode = ResponseCode.Success, Classification = classification };
        }

        private static Dictionary<string, FileClassification> Read()
        {
            var list = new Dictionary<string, FileClassification>();
            if (!File.Exists(HashList))
            {
                return list;
            }
            foreach (string line in File.ReadAllLines(HashList))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                FileClassification classification;
                if (parts.Length == 2 && !parts[0].StartsWith("#") && Enum.TryParse(parts[1], true, out classification))
                {
                    list[parts[0].ToLowerInvariant()] = classification;
                }
            }
            return list;
        }
    }
}
