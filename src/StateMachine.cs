using System;
using System.Collections.Generic;
using System.Reflection;

namespace AudioStreamIce
{
    /// <summary>
    /// Finite state machine over the states of an enum; one state is current at a time.
    /// </summary>
    public class StateMachine<T> where T : struct, IConvertible, IComparable, IFormattable
    {
        private readonly Dictionary<T, State<T>> states = new Dictionary<T, State<T>>();

        public State<T> CurrentState { get; private set; }

        /// <summary>
        /// Enters the initial state.
        /// </summary>
        public StateMachine(State<T>[] states, T initial)
        {
            foreach (var state in states)
                this.states[state.ID] = state;
            CurrentState = this.states[initial];
            CurrentState.Enter(initial, 0, null);
        }

        /// <summary>
        /// Runs the current state's update
        /// </summary>
        public void Update(float deltaTime)
        {
            CurrentState.Update(deltaTime);
        }

        /// <summary>
        /// Exits the current state and enters id; nothing happens when id is already current.
        /// </summary>
        public void ChangeState(T id, int enterOpt = 0, string msgOpt = null)
        {
            if (CurrentState.ID.Equals(id))
                return;
            ChangeStateLoop(id, enterOpt, msgOpt);
        }

        /// <summary>
        /// Exits the current state and enters id, even when id is the current state.
        /// An Enter that changes state itself leaves that change standing.
        /// </summary>
        public void ChangeStateLoop(T id, int enterOpt = 0, string msgOpt = null)
        {
            State<T> from = CurrentState;
            from.Exit(id);
            CurrentState = states[id];
            CurrentState.Enter(from.ID, enterOpt, msgOpt);
        }
    }

    /// <summary>
    /// Builds the states of an enum from an object's methods named Enter&lt;Name&gt;, Exit&lt;Name&gt; and Update&lt;Name&gt;.
    /// </summary>
    public class StateReflector<T> where T : struct, IConvertible, IComparable, IFormattable
    {
        private readonly object target;

        public StateReflector(object target)
        {
            this.target = target;
        }

        public State<T>[] GetStates()
        {
            var states = new List<State<T>>();
            foreach (T id in Enum.GetValues(typeof(T)))
                states.Add(new State<T>(id,
                    Bind<State<T>.EnterMethod>("Enter" + id),
                    Bind<State<T>.ExitMethod>("Exit" + id),
                    Bind<State<T>.UpdateMethod>("Update" + id)));
            return states.ToArray();
        }

        private D Bind<D>(string name) where D : Delegate
        {
            var method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return method == null ? null : (D)Delegate.CreateDelegate(typeof(D), target, method);
        }
    }
}
