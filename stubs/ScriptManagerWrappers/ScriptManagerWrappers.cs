// Stand-in for the game host's own ScriptManagerWrappers assembly, which no registry serves. It holds
// only the members src/CALNEVIO.cs uses; a real host build references the game's assembly instead.
using System;

namespace ScriptManagerWrappers
{
    public class INativeClassWrapper
    {
        public delegate void ParametrizedEventDelegate(INativeClassWrapper args);
    }

    public class MenuRootWrapper : INativeClassWrapper
    {
        private int timeCompression = 1;

        public event ParametrizedEventDelegate TimeCompressionChanged;

        // In the game the player changes the level; here setting it does, and raises the event.
        public int TimeCompression
        {
            get { return timeCompression; }
            set
            {
                timeCompression = value;
                TimeCompressionChanged?.Invoke(this);
            }
        }
    }

    public class GameWrapper : INativeClassWrapper
    {
        // The game's clock; the host (here the example or a test) moves it on.
        public DateTime CurrentGameDateTime { get; set; }
    }
}
