/*
 * Prism event asking the user to act during a test. Its payload ties a test id and a message id to
 * a message text and the expected answer type, all fixed at construction.
 */
using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class TestNeedUserAction
    {
        public TestNeedUserAction(Guid id, TestMessageID messageId, string message, TestAnswerType type)
        {
            Type = type;
            Message = message;
            Id = id;
            MessageId = messageId;
        }

        public TestAnswerType Type { get; private set; }
        public string Message { get; private set; }
        public Guid Id { get; private set; }
        public TestMessageID MessageId { get; private set; }
    }

    public class TestNeedUserActionEvent : CompositePresentationEvent<TestNeedUserAction>
    {
    }
}
