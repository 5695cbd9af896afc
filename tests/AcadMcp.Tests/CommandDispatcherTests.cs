/*
 * Tests CommandDispatcher against the session's main thread. Work passed to InvokeOnDispatcher or
 * InvokeWithTimeout runs on that thread. InvokeWithTimeout reports command context only while the
 * work runs. An exception thrown by the work reaches the caller with its own type and message.
 */
using System;
using System.Threading;
using AcadRibbon;
using Xunit;

namespace AcadMcp.Tests
{
    [Collection("AutoCAD")]
    public class CommandDispatcherTests
    {
        /// <summary>
        /// Reading this field starts the session if no other test has. It also gives the thread
        /// that results are compared with.
        /// </summary>
        private readonly Thread _mainThread = AutoCadSession.MainThread;

        [Fact]
        public void InvokeOnDispatcherRunsTheWorkOnTheMainThread()
        {
            object result = CommandDispatcher.InvokeOnDispatcher(() => Thread.CurrentThread);

            Assert.Same(_mainThread, result);
        }

        [Fact]
        public void InvokeWithTimeoutRunsTheWorkInCommandContextAndHandsBackItsResult()
        {
            var (ok, result) = CommandDispatcher.InvokeWithTimeout(
                () => Tuple.Create(Thread.CurrentThread, CommandDispatcher.InCommandContext), runCommand: false);

            Assert.True(ok);
            Assert.Equal(Tuple.Create(_mainThread, true), result);
            // Read again after the call returns, command context is off.
            Assert.False(CommandDispatcher.InCommandContext);
        }

        [Fact]
        public void TheWorksOwnExceptionIsRethrown()
        {
            Func<object> failing = () => throw new FormatException("bad input");

            Assert.Equal("bad input", Assert.Throws<FormatException>(() => CommandDispatcher.InvokeOnDispatcher(failing)).Message);
            Assert.Equal("bad input", Assert.Throws<FormatException>(() => CommandDispatcher.InvokeWithTimeout(failing, false)).Message);
        }

        [Fact]
        public void CheckResponsiveIsTrueOnceTheMainThreadAnswers()
        {
            // The main thread sits in Dispatcher.Run, so it can answer the check.
            Assert.True(CommandDispatcher.CheckResponsive());
        }
    }
}
