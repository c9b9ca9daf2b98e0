/*
 * Checks the order in which a state machine built by StateReflector from a Target calls its enter
 * and exit handlers, each of which logs one line to calls.
 */
using System.Collections.Generic;
using Xunit;

namespace AudioStreamIce.Tests
{
    public class StateMachineTests
    {
        enum S { A, B, C }

        class Target
        {
            public readonly List<string> calls = new List<string>();
            public StateMachine<S> fsm;
            void EnterA(S from, int opt, string msg) => calls.Add($"enterA {from} {opt}");
            void ExitA(S to) => calls.Add($"exitA {to}");
            /// <summary>
            /// Switches state again from inside an enter handler, so fsm must be assigned before B
            /// is entered; the log shows C entered from B.
            /// </summary>
            void EnterB(S from, int opt, string msg) { calls.Add($"enterB {opt} {msg}"); fsm.ChangeState(S.C); }
            void EnterC(S from, int opt, string msg) => calls.Add($"enterC {from}");
        }

        [Fact]
        public void ChangesFollowTheRules()
        {
            var t = new Target();
            t.fsm = new StateMachine<S>(new StateReflector<S>(t).GetStates(), S.A);
            // Changing to the current state calls only EnterA, with no exit.
            t.fsm.ChangeState(S.A);
            Assert.Equal(new[] { "enterA A 0" }, t.calls);

            t.fsm.ChangeStateLoop(S.A, 2);
            Assert.Equal(new[] { "enterA A 0", "exitA A", "enterA A 2" }, t.calls);

            t.calls.Clear();
            t.fsm.ChangeState(S.B, msgOpt: "x");
            Assert.Equal(new[] { "exitA B", "enterB 0 x", "enterC B" }, t.calls);
            Assert.Equal(S.C, t.fsm.CurrentState.ID);
        }
    }
}
