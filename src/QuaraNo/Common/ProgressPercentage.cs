namespace QuaraNo.Common
{
    public class ProgressPercentage
    {
        public delegate void ProcessPercentageUpdateEvent(int percentage);

        public ProcessPercentageUpdateEvent OnUpdate;

        private int _percentage;

        private int _max;

        private int _value;

        public ProgressPercentage() { }

        public ProgressPercentage(int max)
        {
            _max = max;
        }

        /// <summary>
        /// Gets the last recalculated Percentage
        /// </summary>
        public int Percentage
        {
            get { return _percentage; }
        }

        /// <summary>
        /// Increment Value by 1
        /// </summary>
        public void Increment()
        {
            SetValue(_value + 1);
        }

        /// <summary>
        /// Set the Max Value
        /// </summary>
        /// <param name="maxValue"></param>
        public void SetMax(int maxValue)
        {
            _max = maxValue;
            // The stored value is kept, so the next SetValue or Increment works out the percentage
            // against the new maximum.
            _percentage = 0;
        }

        /// <summary>
        /// Set a new value and calculate the new Percentage
        /// </summary>
        /// <param name="newValue"></param>
        /// <returns>New Percentage</returns>
        public int SetValue(int newValue)
        {
            _value = newValue;

            // A maximum of zero or less always gives 0%, and a value at or above the maximum is
            // capped at 100%. Example: 1 of 3 gives 33.
            int tmpPercentage = _max > 0 ?
                newValue < _max ?
                (int)(newValue * 100L / _max) :
                100 :
                0;

            // OnUpdate fires only when the whole-number percentage changes, not on every value.
            if (tmpPercentage != _percentage)
            {
                _percentage = tmpPercentage;

                if (OnUpdate != null)
                {
                    OnUpdate(tmpPercentage);
                }
            }

            return _percentage;
        }

        public override string ToString()
        {
            return _percentage.ToString() + "%";
        }
    }
}
