using System;
using System.Globalization;
using System.Xml.Linq;
using TORBEVEX.Exceptions;

namespace TORBEVEX.UtilityLib
{
    /// <summary>
    /// Identity of a CIP device: the identity object's attributes.
    /// </summary>
    public class DeviceIdentInfo
    {
        /// <summary>Vendor ID.</summary>
        public ushort VendorId { get; set; }

        /// <summary>Device type.</summary>
        public ushort DeviceType { get; set; }

        /// <summary>Product code.</summary>
        public ushort ProductCode { get; set; }

        /// <summary>Major revision.</summary>
        public byte MajorRevision { get; set; }

        /// <summary>Minor revision.</summary>
        public byte MinorRevision { get; set; }

        /// <summary>Serial number.</summary>
        public uint SerialNumber { get; set; }

        /// <summary>Product name.</summary>
        public string ProductName { get; set; }
    }

    /// <summary>
    /// Reads the settings of DtmConfig.xml: the text of &lt;section&gt;&lt;key&gt; under the root.
    /// </summary>
    public class DtmSettingsReader
    {
        private readonly string _dtmConfigFilePath;

        /// <summary>
        /// Creates a reader of the given configuration file.
        /// </summary>
        public DtmSettingsReader(string dtmConfigFilePath)
        {
            _dtmConfigFilePath = dtmConfigFilePath;
        }

        /// <summary>
        /// Gets the text of a key of a section; a missing file, section or key throws FxmException.
        /// </summary>
        public string GetProperty(string section, string key)
        {
            XDocument document;
            try
            {
                document = XDocument.Load(_dtmConfigFilePath);
            }
            catch (Exception exception)
            {
                throw new FxmException("Failed to read the configuration file " + _dtmConfigFilePath + "!", exception);
            }

            XElement element = document.Root.Element(section)?.Element(key);
            if (element == null)
            {
                throw new FxmException("The configuration file has no " + section + "/" + key + "!");
            }
            return element.Value.Trim();
        }

        /// <summary>
        /// Gets the expected device identity from the section DeviceIdentity.
        /// </summary>
        public DeviceIdentInfo GetDeviceIdentityInfo()
        {
            const string section = "DeviceIdentity";
            return new DeviceIdentInfo
            {
                VendorId = ushort.Parse(GetProperty(section, "VendorId"), CultureInfo.InvariantCulture),
                DeviceType = ushort.Parse(GetProperty(section, "DeviceType"), CultureInfo.InvariantCulture),
                ProductCode = ushort.Parse(GetProperty(section, "ProductCode"), CultureInfo.InvariantCulture),
                MajorRevision = byte.Parse(GetProperty(section, "MajorRevision"), CultureInfo.InvariantCulture),
                MinorRevision = byte.Parse(GetProperty(section, "MinorRevision"), CultureInfo.InvariantCulture),
                ProductName = GetProperty(section, "ProductName")
            };
        }
    }
}
