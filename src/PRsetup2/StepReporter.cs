using System;
using System.Threading;

namespace PRsetup2
{
    // This class is part of the Reporting Progress Pattern
    // pattern: http://msdn.microsoft.com/en-us/library/ff921510.aspx#Pattern
    public class StepReporter<T> : IStepReporter<T>
    {
        private readonly System.Action<T>  _action;
        private readonly SynchronizationContext _synchronizationContext;
    
        // Construct a StepReporter<T> object with the current SynchronizationContext and the specified event handler.  
        // Operations on T will be processed on the current SynchronizationContext.
        public StepReporter(System.Action<T> action)
        {
            // Construct on the UI thread so reports reach it. Elsewhere the plain context posts to
            // the thread pool, where order is not kept.
            _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
            if (action == null) throw new ArgumentNullException("action");
            _action = action;
        }

        // Report an event on T
        public void Report(T value)
        {
            // Post returns at once. The handler runs later on the captured context, and its
            // exceptions surface there rather than here.
            _synchronizationContext.Post(o => _action((T)o), value);
        }
    }
}
