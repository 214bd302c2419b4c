/*
 * Both writing paths clamp before they store, so when min is at most max the level never leaves
 * that range; only the setter, which both step methods go through, fires the output delegate.
 */
namespace Janus.Components
{
    /// <summary>
    /// A level kept within min..max. Setting Level sends it on through onOutputLevelChange;
    /// UpdateLevelToActualValue takes a value the device holds and reports it through
    /// onFeedbackLevelChange without sending anything.
    /// </summary>
    public class LevelHandler
    {
        public delegate void LevelChangeDelegate(float level);

        private readonly int _min;
        private readonly int _max;
        private int _level;

        public LevelHandler(int min, int max)
        {
            _min = min;
            _max = max;
            _level = min;
        }

        public LevelChangeDelegate onOutputLevelChange { get; set; }
        public LevelChangeDelegate onFeedbackLevelChange { get; set; }

        public int Level
        {
            get { return _level; }
            set
            {
                // Clamping comes before the callback, so listeners get the stored value: with min
                // 0 and max 10, setting 15 stores and sends 10.
                _level = Clamp(value);
                // This fires even when nothing changed, so StepUp at max sends max again.
                if (onOutputLevelChange != null)
                    onOutputLevelChange(_level);
            }
        }

        public void StepUp()
        {
            Level = _level + 1;
        }

        public void StepDown()
        {
            Level = _level - 1;
        }

        public void UpdateLevelToActualValue(int value)
        {
            // This writes the field rather than Level, so a value read back from the device is not
            // sent out again.
            _level = Clamp(value);
            if (onFeedbackLevelChange != null)
                onFeedbackLevelChange(_level);
        }

        private int Clamp(int value)
        {
            if (value < _min)
                return _min;
            if (value > _max)
                return _max;
            return value;
        }
    }
}
