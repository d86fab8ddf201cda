/*
 * Defines the command sets as enums. Each ColorimeterCmdType member other than Unknown carries its
 * command text in a Description attribute, so code can get the string from the enum value through
 * System.ComponentModel. PR740CmdType is a plain list of values numbered from 0.
 */
using System.ComponentModel;

namespace CA410
{
    internal enum ColorimeterCmdType
    {
        Unknown = 0,
        [Description("RMTS,1")]
        ColorimeterCmd_Connect = 1,
        [Description("IDDR")]
        ColorimeterCmd_ReadID = 2,
        [Description("MEAS,1")]
        ColorimeterCmd_Measure = 3,
        [Description("MEAS,0")]
        ColorimeterCmd_CancelMeasure = 4,
        [Description("MEDR,2,0,2")]
        ColorimeterCmd_MeaDataRead = 5,
        [Description("RMTS,0")]
        ColorimeterCmd_DisConnect = 6,
        [Description("SCMS,0")]
        SwitchFre = 7,
    }

    /// <summary>
    /// Values run from 0 to 19 with no gaps and carry no Description attributes.
    /// </summary>
    public enum PR740CmdType
    {
        PHOTO = 0,
        A = 1,
        B = 2,
        C = 3,
        D = 4,
        E = 5,
        F = 6,
        I = 7,
        L = 8,
        M = 9,
        O = 10,
        P = 11,
        T = 12,
        Q = 13,
        R = 14,
        S = 15,
        V = 16,
        X = 17,
        Z = 18,
        SK = 19,
    }
}
