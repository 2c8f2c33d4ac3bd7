/*
 * Exercises request and reply between actors in a test space. Echo answers a Question by replying
 * to the message that carried it, throws on "fail" and returns without replying on "silent". Asker
 * forwards an Ask to Echo as a Question and replies with the answer or with the text of the
 * exception it caught. The tests check that a handler's exception reaches the requester as an
 * error, whether the request comes from inside an actor or from the space itself, and that a
 * missing reply ends in a timeout.
 */
using System;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Errors;
using Xunit;

namespace Pipefish.Tests
{
    public class ActivitySpaceTests
    {
        public class Question : IMessage
        {
            public Question(string text) { this.Text = text; }
            public string Text { get; private set; }
        }

        public class Answer : IMessage
        {
            public Answer(string text) { this.Text = text; }
            public string Text { get; private set; }
        }

        public class Ask : IMessage
        {
            public Ask(ActorId to, string text) { this.To = to; this.Text = text; }
            public ActorId To { get; private set; }
            public string Text { get; private set; }
        }

        class Echo : Actor, IReceive<Question>
        {
            public void Receive(Question question)
            {
                if (question.Text == "fail")
                    throw new InvalidOperationException("boom");
                if (question.Text == "silent")
                    return;
                // GetMessage gives the envelope of the body being handled, and Reply builds the
                // answer addressed back to its sender.
                this.Space.Send(question.GetMessage().Reply(new Answer("echo " + question.Text)));
            }
        }

        class Asker : Actor, IReceiveAsync<Ask>
        {
            public async Task ReceiveAsync(Ask ask)
            {
                try
                {
                    var answer = await this.RequestAsync<Answer>(ask.To, new Question(ask.Text), TimeSpan.FromSeconds(10));
                    this.Space.Send(ask.GetMessage().Reply(answer));
                }
                catch (Exception ex)
                {
                    // GetBaseException takes the innermost exception, so the reply carries the
                    // failure message the test expects.
                    this.Space.Send(ask.GetMessage().Reply(new Answer("error " + ex.GetBaseException().Message)));
                }
            }
        }

        [Fact]
        public async Task AnActorAsksAnotherAndGetsTheReplyOrTheHandlersError()
        {
            using var test = new TestSpace().Start();
            var echo = test.Attach("Echo", new Echo());
            var asker = test.Attach("Asker", new Asker());

            var reply = await test.Space.RequestAsync<Answer>(asker, new Ask(echo, "hello"), TimeSpan.FromSeconds(20));
            Assert.Equal("echo hello", reply.Text);

            var failed = await test.Space.RequestAsync<Answer>(asker, new Ask(echo, "fail"), TimeSpan.FromSeconds(20));
            // Echo's "boom" comes back to Asker as an exception whose message has a prefix added,
            // and Asker puts its "error " prefix in front of that.
            Assert.Equal("error The message could not be handled: boom", failed.Text);
        }

        [Fact]
        public async Task ARequestFromOutsideGetsItsReplyOrTheError()
        {
            using var test = new TestSpace().Start();
            var echo = test.Attach("Echo", new Echo());

            var reply = await test.Space.RequestAsync<Answer>(echo, new Question("hi"), TimeSpan.FromSeconds(20));
            Assert.Equal("echo hi", reply.Text);

            // From outside an actor, the handler's failure surfaces as a PipefishException with
            // the same prefixed message.
            var ex = await Assert.ThrowsAsync<PipefishException>(() => test.Space.RequestAsync<Answer>(echo, new Question("fail"), TimeSpan.FromSeconds(20)));
            Assert.Equal("The message could not be handled: boom", ex.Message);
            // The silent case never replies, so this request gives up after its one-second limit.
            await Assert.ThrowsAsync<TimeoutException>(() => test.Space.RequestAsync<Answer>(echo, new Question("silent"), TimeSpan.FromSeconds(1)));
            // The actor count is polled rather than asserted once, since it has to settle at two
            // after the requests above.
            TestSpace.WaitUntil(() => test.Space.DescribeActors().Count == 2);
        }
    }
}
