using System.IO.Hashing;
using TORBEVEX.Exceptions;

namespace TORBEVEX.ConfigurationController.Cet
{
    /// <summary>
    /// Holds the PRM configuration of the DTM and computes its checksum.
    /// </summary>
    public class CetControlDtmConfigurationHander
    {
        private readonly byte[] _prmConfiguration;

        /// <summary>
        /// Creates the handler over the PRM configuration bytes (null when there is none).
        /// </summary>
        public CetControlDtmConfigurationHander(byte[] prmConfiguration)
        {
            _prmConfiguration = prmConfiguration;
        }

        /// <summary>
        /// Gets the CRC-32 of the PRM configuration; no configuration throws FxmChecksumException.
        /// </summary>
        public uint GetPrmChecksum()
        {
            if (_prmConfiguration == null || _prmConfiguration.Length == 0)
            {
                throw new FxmChecksumException("There is no PRM configuration to compute the checksum of!");
            }
            return Crc32.HashToUInt32(_prmConfiguration);
        }
    }
}
