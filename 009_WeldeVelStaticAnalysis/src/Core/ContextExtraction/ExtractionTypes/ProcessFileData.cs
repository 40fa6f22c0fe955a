/*
 * Declares part of a partial extraction class for parent-process context: a nested shape holding a
 * process name and path, plus the type name ParantProcess that serves as its JSON key.
 */
using WeldeVel.StaticAnalysis.Const;
using System;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction.ExtractionTypes
{
    internal partial class ProcessFileData : IExtraction
    {
        public class ProcessDataJson
        {
            private String _ProcessName;
            public string ProcessName
            {
                get { return _ProcessName; }
                set { _ProcessName = value; }
            }

            private String _processPath;
            public string ProcessPath
            {
                get { return _processPath; }
                set { _processPath = value; }
            }
        }

        public string GetTypeName()
        {
            return ContentExtractionType.ParantProcess.ToString();
        }
    }
}
