/*
 * Twenty codes with fixed values from 0x04 through 0x17 and no gaps, plus Unknown at 0xff. The
 * explicit values keep each member's number even if declarations are reordered.
 */
using ZalleRia;

namespace PressRightLib
{
  public enum RejectedType
  {
    fcsFMAX = 0x04,
    fcsNOFMIN = 0x05,
    fcsBORDOINF = 0x06,
    fcsBORDOSUP = 0x07,
    fcsOPERATORE = 0x08,
    fcsESTERNO = 0x09,
    fcsMEMORIA = 0x0a,
    fcsSUPPHIGH = 0x0b,
    fcsSUPPLOW = 0x0c,
    fcsCONTROLLO1 = 0x0d,
    fcsSPEEDHIGH = 0x0e,
    fcsSPEEDLOW = 0x0f,
    fcsQMAX = 0x10,
    fcsNOQMIN = 0x11,
    fcsQZMAX = 0x12,
    fcsNOQZMIN = 0x13,
    fcsCHKPNTHIGH = 0x14,
    fcsCHKPNTLOW = 0x15,
    fcsCONTROLLO2 = 0x16,
    fcsCONTROLLO3 = 0x17,

    Unknown = 0xff
  }
}
