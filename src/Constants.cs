namespace TORBEVEX.CipCommunication
{
    /// <summary>
    /// Constants class defines all the constants that required by CipCommunication module.
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// DTM object class code
        /// </summary>
        public const ushort DtmObjectClassCode = 1025;

        /// <summary>
        /// DTM object instance id
        /// </summary>
        public const ushort DtmObjectInstanceId = 1;

        /// <summary>
        /// Service code for Device Load function
        /// </summary>
        public const byte DtmObjectServiceCode = 0x4F;
    }
}
