/*
 * Holds one process event: the image path, its arguments, hash, signer, parent identity and the
 * operation. The constructor lowercases most text, fills the decoded-argument fields through
 * ConfigPowerShellArgs, builds PPidCreationTime from the parent pid and creation time, and stamps
 * PStoppedTime when the operation is Stopped. IsValid rejects and logs records whose path equals
 * Constants.SystemProcess.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Const;
using NGAV.Helpers;
using NGAV.Logging;
using System;
using System.IO;

namespace NGAV.Core.DataAggregation.Records
{
    /// <summary>
    /// Process info will look like the following
    ///  PidCreationTime          = Pid_CreationTime
    ///  Path     				  = "c:\Windows\system32\winword.exe"
    ///  Args     				  = "/safe" /auto ReportErrorW /i "{90140000-0016-0409--1033-0000000FF1CE}" /qn ALLUSERS=1"
    ///  MD5           	          = 42177ed353bd0287e21ccd9268f50c7c
    ///  Signer                   = Microsft Corporation
    ///  InvalidSigner            = none
    ///  PPid 				      = 2952
    ///  PCreationTime 		      = 01cc5c4af6202af8
    /// </summary>
    public class RecordPs : RecordBase
    {
        private static Type _source = typeof(RecordPs);

        public string Path { get; set; }

        public string Args { get; set; }

        public string ArgsPartlyDecoded { get; set; }

        public string ArgsDecoded { get; set; }

        public string MD5 { get; set; }

        public string Signer { get; set; }

        public string InvalidSigner { get; set; }

        /// <summary>
        /// Parent key in the form PPid_PCreationTime, built by SetPPidCreationTime; PPid 2952 with
        /// PCreationTime 77 gives "2952_77".
        /// </summary>
        public string PPidCreationTime { get; set; }

        public int PPid { get; set; }

        public long PCreationTime { get; set; }

        /// <summary>
        /// Set only for Stopped operations, to the UTC time the record was built; otherwise it
        /// keeps default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public DateTime PStoppedTime { get; set; }

        public ProcessOp Op { get; set; }

        #region CTor...

        public RecordPs(int pid, long creationTime, long opTime, string path, string args, string md5, string signer, string invalidSigner,
            int pPid, long pCreationTime, int operation)
            : base(pid, creationTime, opTime)
        {
            this.Path = path.ToLower();
            // Must come after Path is assigned, because ConfigPowerShellArgs reads this.Path to
            // decide whether to decode the arguments.
            this.ConfigPowerShellArgs(args);
            this.MD5 = md5.ToLower();
            // An empty or null signer becomes Constants.ImageNotSigned as given, without
            // lowercasing; any other signer is lowercased.
            this.Signer = string.IsNullOrEmpty(signer) ? Constants.ImageNotSigned : signer.ToLower();
            this.InvalidSigner = invalidSigner.ToLower();
            this.PPid = pPid;
            this.PCreationTime = pCreationTime;
            this.Op = HelperEnum.FromProcessOpToEnum(operation);
            // Called only after PPid and PCreationTime are set, because it reads both.
            this.SetPPidCreationTime();

            if (this.Op == ProcessOp.Stopped)
            {
                this.PStoppedTime = DateTime.UtcNow;
            }

            this.RecordType = DataType.Process;
        }

        #endregion CTor...

        private void ConfigPowerShellArgs(string args)
        {
            string argsDecoded = string.Empty,
                    argsPartlyDecoded = string.Empty;

            // this.Path is already lowercased and == compares ordinally, so the file name matches
            // only if Constants.Powershell is also lowercase.
            if (System.IO.Path.GetFileName(this.Path) == Constants.Powershell)
            {
                argsDecoded = HelperCrypto.FromBase64String(args);
                // ArgsPartlyDecoded keeps the decoded text as it was before the two Replace passes
                // remove whatever the two constants match.
                argsPartlyDecoded = argsDecoded;
                argsDecoded = Constants.PowerShellEscapChars.Replace(argsDecoded, "");
                argsDecoded = Constants.PowerShellPlusCharsRemove.Replace(argsDecoded, "");
            }

            this.ArgsPartlyDecoded = string.IsNullOrEmpty(argsPartlyDecoded) ? string.Empty : argsPartlyDecoded.ToLower();
            this.ArgsDecoded = string.IsNullOrEmpty(argsDecoded) ? string.Empty : argsDecoded.ToLower();
            // Unlike the other text fields, Args keeps its original case; empty or null args are
            // stored as Constants.ImageNoArgs, while both decoded fields fall back to an empty
            // string.
            this.Args = string.IsNullOrEmpty(args) ? Constants.ImageNoArgs : args;
        }

        /// <summary>
        /// The Args line prints ArgsDecoded, which stays empty for any image other than PowerShell.
        /// </summary>
        public override string ToString()
        {
            return string.Format(@"
                Record Type: {0}
                PidCreationTime: {1}
                Path: {2}
                Args: {3}
                MD5: {4}
                Signer: {5}
                InvalidSigner: {6}
                PPid: {7}
                PCreationTime: {8}
                Op: {9}",
                this.RecordType.ToString(), this.PidCreationTime, this.Path, this.ArgsDecoded, this.MD5, this.Signer,
                this.InvalidSigner, this.PPid, this.PCreationTime, this.Op.ToString());

        }
        protected override string ToStringStatistics()
        {
            return string.Format(@"
                Record Type: {0}
                Path: {1}
                ArgsDecoded: {2}
                Args: {3}
                MD5: {4}
                Signer: {5}
                InvalidSigner: {6}",
                this.RecordType.ToString(), this.Path, this.ArgsDecoded, this.Args, this.MD5, this.Signer,
                this.InvalidSigner);
        }

        public override bool IsValid()
        {
            bool result = true;

            // The path must equal the constant exactly; every other path counts as valid.
            if (this.Path == Constants.SystemProcess)
            {
                result = false;
            }
            else
            {
                result = true;
            }

            if (!result)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Record not valid: {0}", this.ToString());
            }
            return result;
        }

        private void SetPPidCreationTime()
        {
            this.PPidCreationTime = PPid.ToString() + "_" + PCreationTime.ToString();
        }
    }
}
