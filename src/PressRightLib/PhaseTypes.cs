/*
 * Eight phase kinds, valued 0 to 7 in declaration order.
 */
using ZalleRia;

namespace PressRightLib
{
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
