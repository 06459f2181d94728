/*
 * Throttles a stored asynchronous action so callers run it at most once per Duration seconds; a
 * synchronous Action is wrapped in a task that completes at once.
 */
namespace eStation.Common.Dummy
{
    public class DummyAction
    {
        public DummyAction(Action action, int duration = 1, int maxCount = -1)
            :
            this(Wrap(action), duration, maxCount)
        {

        }

        public readonly Func<Task> Action;
        /// <summary>
        /// The value 10 never survives, because both constructors end in the Func constructor,
        /// which sets the duration argument (default 1).
        /// </summary>
        public readonly int Duration = 10;
        public readonly int MaxCount;
        private DateTime NextRunTime = DateTime.MinValue;

        public DummyAction(Func<Task> action, int duration = 1, int maxCount = -1)
        {
            this.Action = action;
            this.Duration = duration;
            this.MaxCount = maxCount;
            this.NextRunTime = DateTime.Now;
        }

        /// <summary>
        /// On true, moves the next allowed time ahead; with Duration 1, calls at 0s, 0.4s and 1.0s
        /// give true, false, true.
        /// </summary>
        public bool IsExecutable()
        {
            if (DateTime.Now < NextRunTime)
            {
                return false;
            }
            NextRunTime = DateTime.Now.AddSeconds(Duration);
            return true;
        }

        private static Func<Task> Wrap(Action action)
        {
            return () =>
            {
                action();
                return Task.CompletedTask;
            };
        }
    }
}
