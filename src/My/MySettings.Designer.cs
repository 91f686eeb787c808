using System.Configuration;

namespace Accespack_Reader.My
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    internal sealed class MySettings : System.Configuration.ApplicationSettingsBase
    {
        private static MySettings defaultInstance =
            (MySettings)Synchronized(new MySettings());

        public static MySettings Default => defaultInstance;

        [System.Configuration.ApplicationScopedSetting()]
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Configuration.DefaultSettingValue("0")]
        public string port
        {
            get
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(this["port"]);
            }
        }
    }
}
