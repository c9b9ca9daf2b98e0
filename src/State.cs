using System;

namespace AudioStreamIce
{
    /// <summary>
    /// A state identified by ID with optional enter, exit and update actions.
    /// </summary>
    public class State<T> where T : struct, IConvertible, IComparable, IFormattable
    {
        public delegate void EnterMethod(T fromState, int enterOpt, string msgOpt);
        public delegate void ExitMethod(T toState);
        public delegate void UpdateMethod(float deltaTime);

        private EnterMethod enter = null;
        private ExitMethod exit = null;
        private UpdateMethod update = null;
        // ID for this State
        public T ID { get; private set; }

        /// <summary>
        /// Any action may be null; that action then does nothing.
        /// </summary>
        public State(T ID, EnterMethod enter, ExitMethod exit, UpdateMethod update)
        {
            this.ID = ID;
            this.enter = enter;
            this.exit = exit;
            this.update = update;
        }

        /// <summary>
        /// Perform the Enter action
        /// </summary>
        /// <param name="fromState">previous State's identifier</param>
        /// <param name="enterOpt">optional value passed on entering</param>
        /// <param name="msgOpt">message text</param>
        public void Enter(T fromState, int enterOpt = -1, string msgOpt = null)
        {
            // Null actions are skipped, so a state may define only the actions it needs.
            if (enter != null)
            {
                enter(fromState, enterOpt, msgOpt);
            }
        }

        /// <summary>
        /// Perform the Exit action
        /// </summary>
        /// <param name="toState">state we will be going to</param>
        public void Exit(T toState)
        {
            if (exit != null)
            {
                exit(toState);
            }
        }

        /// <summary>
        /// Perform the Update action
        /// </summary>
        /// <param name="deltaTime">the amount of time since last update</param>
        public void Update(float deltaTime)
        {
            if (update != null)
            {
                update(deltaTime);
            }
        }
    }
}
