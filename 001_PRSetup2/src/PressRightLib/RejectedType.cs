namespace PressRightLib
{
   /// <summary>
   /// Codes start at 4, so 0 to 3 have no member. Casting an unlisted code to this enum keeps the
   /// raw number; mapping it to Unknown must be done explicitly.
   /// </summary>
   public enum RejectedType
   {
      fcsFMAX = 4,
      fcsNOFMIN = 5,
      fcsBORDOINF = 6,
      fcsBORDOSUP = 7,
      fcsOPERATORE = 8,
      fcsESTERNO = 9,
      fcsMEMORIA = 10,
      fcsSUPPHIGH = 11,
      fcsSUPPLOW = 12,
      fcsCONTROLLO1 = 13,
      fcsSPEEDHIGH = 14,
      fcsSPEEDLOW = 15,
      fcsQMAX = 16,
      fcsNOQMIN = 17,
      fcsQZMAX = 18,
      fcsNOQZMIN = 19,
      fcsCHKPNTHIGH = 20,
      fcsCHKPNTLOW = 21,
      fcsCONTROLLO2 = 22,
      fcsCONTROLLO3 = 23,

      // added to manage unknown rejection code
      Unknown = 255
   }
}
