using System;
using System.ComponentModel;
using System.Configuration;

namespace SetupTool.Properties
{
    internal sealed partial class Settings
    {
        public Settings()
        {
            SettingsSaving += Settings_SettingsSaving;
        }

        /// <summary>
        /// Mono's settings provider saves a user setting that still has its default value as an
        /// empty value, so the default would be lost at the next start. There, each user setting
        /// is set to its own value before saving, which saves it as it is.
        /// </summary>
        private void Settings_SettingsSaving(object sender, CancelEventArgs e)
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }
            foreach (SettingsPropertyValue value in PropertyValues)
            {
                if (value.Property.Attributes[typeof(UserScopedSettingAttribute)] != null)
                {
                    value.PropertyValue = value.PropertyValue;
                }
            }
        }
    }
}
