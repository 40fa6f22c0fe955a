/*
 * Defines the telemetry subtypes and a CTelemetry subclass whose only sink is the datalake sink.
 * Device properties (device id, OS version, architecture, file version) are computed on first use
 * and then kept. All of them share one static mutex and use a check, lock, check-again pattern. A
 * sink gate lets every subtype through the datalake sink.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using DradeTia;
using CmnTelem;

namespace NorleNo
{
    /// <summary>
    /// DataLakeManager.DataLakeSubTypeMapper and DatalakeSinkGate switch on these values. A new
    /// subtype gets -1 and false until it is added to both.
    /// </summary>
    public enum TelemSubType
    {
        ZAUS_Startup,
        ZAUS_InstallerExecuted,
        ZAUS_UpdateError,
        ZAUS_ServiceCrash,
    }

    public class CTelemetry : CmnTelem.CTelemetry<TelemSubType>
    {
        /// <summary>
        /// Static, so every instance and every lazy property below waits on the same mutex.
        /// </summary>
        static Mutex m_PropertyMutex = new Mutex();
        CmnTelem.DatalakeSink<TelemSubType> m_DatalakeSink;

        public CTelemetry() : base()
        {
            m_DatalakeSink = new CmnTelem.DatalakeSink<TelemSubType>();
            // Replaces the sink list with an array that holds only the datalake sink.
            m_Sinks = new CmnTelem.ITelemetrySink<TelemSubType>[] { m_DatalakeSink };
        }

        protected override string UserName => "NA";

        protected override string DeviceId
        {
            get
            {
                // Uses the cached value without locking once it is set. If Registry is still null,
                // the id stays null and the next read tries again.
                if (!String.IsNullOrEmpty(m_DeviceId))
                    return m_DeviceId;

                m_PropertyMutex.WaitOne();

                try
                {
                    if (String.IsNullOrEmpty(m_DeviceId))
                        m_DeviceId = NorleNo.Registry?.DeviceGUID;
                }
                catch (Exception e)
                {
                    Logger.Error(@"Telemetry: Failed to get device GUID: ", e);
                }
                finally
                {
                    m_PropertyMutex.ReleaseMutex();
                }

                return m_DeviceId;
            }
        }

        protected override string SKU => m_SKU;

        protected override string OS
        {
            get
            {
                if (!String.IsNullOrEmpty(m_OS))
                    return m_OS;

                m_PropertyMutex.WaitOne();

                try
                {
                    if (String.IsNullOrEmpty(m_OS))
                    {
                        var OSVersion = Environment.OSVersion.Version;
                        // For example, Windows version 10.0.19045 gives "10.0.19045".
                        m_OS = $"{OSVersion.Major}.{OSVersion.Minor}.{OSVersion.Build}";
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(@"Telemetry: Failed to get OS version:", e);
                }
                finally
                {
                    m_PropertyMutex.ReleaseMutex();
                }

                return m_OS;
            }
        }

        protected override string Architecture
        {
            get
            {
                if (!String.IsNullOrEmpty(m_Architecture))
                    return m_Architecture;

                m_PropertyMutex.WaitOne();

                if (String.IsNullOrEmpty(m_Architecture))
                    m_Architecture = Environment.Is64BitOperatingSystem ? @"x64" : @"x86";

                m_PropertyMutex.ReleaseMutex();

                return m_Architecture;
            }
        }

        protected override string OEM => NorleNo.Registry.BrandID;

        protected override string VersionStr
        {
            get
            {
                if (!String.IsNullOrEmpty(m_VersionStr))
                    return m_VersionStr;

                m_PropertyMutex.WaitOne();

                if (String.IsNullOrEmpty(m_VersionStr))
                {
                    // Uses the file version resource of the running assembly, not its assembly
                    // version.
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    m_VersionStr = info.FileVersion.ToString();
                }

                m_PropertyMutex.ReleaseMutex();

                return m_VersionStr;
            }
        }
        
        private bool DatalakeSinkGate(TelemSubType SubType)
        {
            switch (SubType)
            {
                case TelemSubType.ZAUS_Startup:
                case TelemSubType.ZAUS_InstallerExecuted:
                case TelemSubType.ZAUS_UpdateError:
                case TelemSubType.ZAUS_ServiceCrash:
                    return true;
                default:
                    return false;
            }
        }

        protected override GatePolicy GetSinkGate(CmnTelem.ITelemetrySink<TelemSubType> Sink, TelemSubType SubType)
        {
            // Compares exact types, so a class derived from DatalakeSink falls through to the base
            // gate. The lambda captures SubType and evaluates the gate when the policy is checked.
            if( typeof(CmnTelem.DatalakeSink<TelemSubType>) == Sink.GetType() )
            {
                return new GatePolicy(() => { return DatalakeSinkGate(SubType); });
            }
            
            return base.GetSinkGate(Sink, SubType);
        }
    }
}
