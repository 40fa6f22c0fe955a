/*
 * Exposes a COM callback that turns a changed configuration file name into a ConfigType through
 * EnumsHelper. It then asks the UpdatesManager singleton to reload the matching policy xml.
 */
using DataCollection.Const;
using DataCollection.Helper;
using DataCollection.Settings;
using System;
using System.Runtime.InteropServices;

namespace DataCollection.ComInterface
{
    [ComVisible(true)]
    [Guid("F391148E-9A66-47C0-A907-A33D59D3D64C")]
    [ClassInterface(ClassInterfaceType.None)]
    public class UpdateNotification : IUpdateNotification
    {
        public void ReloadConfig(string fileName)
        {
            ConfigType type = EnumsHelper.FromStringToConfigTypeEnum(fileName);
            UpdatesManager.Instance.ReloadPolicyXml(type);
        }
    }
}
