namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Selects which set of answer buttons a test prompt shows.
    /// </summary>
    public enum TestAnswerType
    {
        PortsConfirmation,
        YesNoCancel,
        OKCancel,
        OK
    }

    /// <summary>
    /// Use to assign answer of each test.
    /// </summary>
    public enum TestAnswer
    {
        Yes,
        No,
        ok,
        Cancel
    }

}
