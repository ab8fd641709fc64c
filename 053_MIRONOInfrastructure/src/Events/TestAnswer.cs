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
        OK,
        InfoQuestion = 4,
        Message = 5,
        Ok = 6,
        OkCancelQuestion = 7,
        OkOnly = 8,
        Special = 9,
        Warning = 10,
        YESNO = 11,
        YesNo = 12,
        YesNoQuestion = 13
    }

    /// <summary>
    /// Use to assign answer of each test.
    /// </summary>
    public enum TestAnswer
    {
        Yes,
        No,
        ok,
        Cancel,
        ABORTED = 4,
        CANCEL = 5,
        NONE = 6,
        OK = 7,
        Ok = 8,
        YES = 9
    }

}
