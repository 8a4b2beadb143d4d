namespace PressRightLib
{
   /// <summary>
   /// No explicit values: Pressing is 0 and Straighten is 7, so reordering changes the stored
   /// numbers.
   /// </summary>
   public enum PhaseTypes
   {
      Pressing,
      Movement,
      Touch,
      Pulling,
      HoldForce,
      Tension,
      Reference,
      Straighten
   }


}
