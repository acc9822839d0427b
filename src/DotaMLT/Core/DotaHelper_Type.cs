using System;
using System.IO;

namespace DotaMLT.Core
{
    /// <summary>
    /// MpqFormat enumeration.
    /// </summary>
    public enum MpqFormat
    {
        /// <summary>
        /// MPQ format.
        /// </summary>
        MPQ = 0,
        /// <summary>
        /// W3M format.
        /// </summary>
        W3M = 1,
        /// <summary>
        /// W3X format.
        /// </summary>
        W3X = 2,
        /// <summary>
        /// Unknown format.
        /// </summary>
        Unknown = 3,
    };

    /// <summary>
    /// File Format enumeration.
    /// </summary>
    public enum FileFormat
    {
        /// <summary>
        /// Txt format.
        /// </summary>
        Txt,
        /// <summary>
        /// W3 format.
        /// </summary>
        W3,
        /// <summary>
        /// W3A format.
        /// </summary>
        W3A,
        /// <summary>
        /// PWXL format.
        /// </summary>
        PWXL,
        /// <summary>
        /// J_SCRIPT format.
        /// </summary>
        J_SCRIPT,
        /// <summary>
        /// Unknown format.
        /// </summary>
        Unknown,
    };
    /// <summary>
    /// MpqOpenMode enumeration.
    /// </summary>
    [Flags]
    public enum MpqOpenMode
    {
        /// <summary>
        /// None, readonly.
        /// </summary>
        None = 0x00000000,
        /// <summary>
        /// For update, writeable.
        /// </summary>
        ForUpdate = 0x00000001,
        /// <summary>
        /// Auto detect format, once file format detectd, the result is true.
        /// </summary>
        DetectFormat = 0x00000002,
    }
}
