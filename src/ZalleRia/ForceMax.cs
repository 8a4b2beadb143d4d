/*
 * Gives controls a way to copy themselves. ForceMax holds a force value that counts only while it
 * is active: setting it activates the control, and Deactivate turns it off.
 */
namespace ZalleRia
{
    public abstract class Controllo
    {
        public abstract Controllo Clona();
    }

    public class ForceMax : Controllo
    {
        public bool Active { get; private set; }

        private float value;

        public ForceMax()
        {
            Active = false;
        }

        #region Properties
        public float Value
        {
            get { return value; }
            private set
            {
                Active = true;
                this.value = value;
            }
        }
        #endregion


        public void Deactivate()
        {
            Active = false;
        }
        public override Controllo Clona()
        {
            ForceMax theNewOne = new ForceMax();

            // An inactive source gives a clone with value 0, even if a value was stored before
            // Deactivate.
            if (Active)
                theNewOne.Value = Value;

            return theNewOne;
        }
    }
}
