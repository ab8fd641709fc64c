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
        // The names the tests ask with and the diagnostic pages (063) answer for the same prompts.
        InfoQuestion = OK,
        Message = OK,
        Ok = OK,
        OkCancelQuestion = OKCancel,
        OkOnly = OK,
        Special = PortsConfirmation,
        Warning = OK,
        YESNO = YesNoCancel,
        YesNo = YesNoCancel,
        YesNoQuestion = YesNoCancel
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
        // The names the tests read for the answers the diagnostic pages give (Cancel also when aborted).
        ABORTED = Cancel,
        CANCEL = Cancel,
        NONE = 6,
        OK = ok,
        Ok = ok,
        YES = Yes
    }

}
