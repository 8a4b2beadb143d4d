namespace PRsetup2
{
    /// <summary>
    /// Receives the named steps of a long job (see StepReporter).
    /// </summary>
    public interface IStepReporter<T>
    {
        void Report(T value);
    }
}
