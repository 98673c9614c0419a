// Stand-in for the sync host's SDK (config sections and the SDK's exceptions): the host program and
// its SDK can't be had here, so this is a small working replacement written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace ZwSybleCore
{
    /// <summary>A device's config section: named string values.</summary>
    public interface IConfigSectionProtocol
    {
        string GetValue(string name);
        void SetValue(string name, string value);
    }

    public class ConfigSection : IConfigSectionProtocol
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        /// <summary>Null for a name the section does not hold.</summary>
        public string GetValue(string name)
        {
            string value;
            m_values.TryGetValue(name, out value);
            return value;
        }

        public void SetValue(string name, string value)
        {
            m_values[name] = value;
        }
    }
}

namespace ZwSybleCore.SybleException
{
    public class DriveOutOfSpaceException : Exception
    {
        public DriveOutOfSpaceException() : base("The drive has not enough free space")
        {
        }
    }
}
