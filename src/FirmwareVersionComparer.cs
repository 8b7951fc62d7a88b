using System;
using System.Linq;
using Fdt.Dtm;
using Fdt.Cip;
using Fdt.Dtm.Cip.EtherNetIP;
using TORBEVEX.Exceptions;
using TORBEVEX.UtilityLib;


namespace TORBEVEX.CipCommunication
{
    /// <summary>
    /// Compare a device firmware version with a compatible version
    /// and return the result whether they are compatible.
    /// </summary>
    internal class FirmwareVersionComparer
    {
        /// <summary>
        /// Compatible firmware version.
        /// Only the major version number is important to compare with a device version.
        /// </summary>
        internal Version CompatibleFirmwareVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Is FirmwareVersionComparer instance initialized?
        /// </summary>
        internal bool IsInitialized
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal FirmwareVersionComparer()
        {
            this.IsInitialized = false;
        }

        /// <summary>
        /// Initialize the FirmwareVersionComparer instance.
        /// By calling this method, the FirmwareVersionComparer can 
        /// get the compatible firmware version from the configuration file.
        /// </summary>
        /// <param name="dtmSettingsReader">
        /// Settings reader which provides the compatible firmware version to compare
        /// with the firmware version of the target device.
        /// </param>
        internal void Initialize(DtmSettingsReader dtmSettingsReader)
        {
            // A read or parse failure throws FxmException from here. IsInitialized then stays
            // false, and CompareFirmwareVersion keeps throwing.
            this.CompatibleFirmwareVersion = this.GetCompatibleFirmwareVersionFromConfigFile(dtmSettingsReader);
            this.IsInitialized = true;
        }

        /// <summary>
        /// Compare a device firmware version with a CompatibleFirmwareVersion
        /// and return the result whether they are compatible.
        /// </summary>
        /// <param name="deviceFirmwareVersion">
        /// Compare the firmware version of a target device with the CompatibleFirmwareVersion in this class.
        /// </param>
        /// <returns>The result whether both the version numbers are compatible or not.</returns>
        /// <exception cref="FxmException">
        /// Raised when this FirmwareVersionComparer instance is not initialized yet.
        /// </exception>
        internal bool CompareFirmwareVersion(Version deviceFirmwareVersion)
        {
            this.CheckIfInitialized();

            bool isCompatible = false;
            try
            {
                isCompatible = (this.CompatibleFirmwareVersion.Major == deviceFirmwareVersion.Major);
            }
            catch (FxmException fxmException)
            {
                FxmExceptionHandler.LogException(fxmException);
            }
            catch (Exception exception)
            {
                FxmExceptionHandler.LogSystemException(exception);
            }

            return isCompatible;
        }


        #region Private Method

        private void CheckIfInitialized()
        {
            if (!this.IsInitialized)
            {
                throw new FxmException("FirmwareVersionComparer instance has NOT been initialized yet!");
            }
        }

        /// <summary>
        /// All four fields must be present and must parse as non-negative integers. Version rejects
        /// negative parts, and any failure is wrapped in a single FxmException.
        /// </summary>
        private Version GetCompatibleFirmwareVersionFromConfigFile(DtmSettingsReader dtmSettingsReader)
        {
            try
            {
                String majorVersion = dtmSettingsReader.GetProperty("CompatibleFirmwareVersion", "Major");
                String minorVersion = dtmSettingsReader.GetProperty("CompatibleFirmwareVersion", "Minor");
                String buildVersion = dtmSettingsReader.GetProperty("CompatibleFirmwareVersion", "Build");
                String revisionVersion = dtmSettingsReader.GetProperty("CompatibleFirmwareVersion", "Revision");

                return new Version(
                    int.Parse(majorVersion), int.Parse(minorVersion), int.Parse(buildVersion), int.Parse(revisionVersion));
            }
            catch (Exception exception)
            {
                throw new FxmException("Failed to get the compatible firmware version from the configuration file!", exception);
            }
        }

        #endregion
    }
}
