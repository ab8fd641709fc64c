// Test helper: the mouse's override cursor (System.Windows.Input.Mouse, Cursor, Cursors) as the wait cursor sets it, for Mono runs only.
namespace System.Windows.Input
{
    public sealed class Cursor
    {
        internal Cursor(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public override string ToString() => Name;
    }

    public static class Cursors
    {
        public static Cursor Wait { get; } = new Cursor("Wait");
    }

    public static class Mouse
    {
        public static Cursor OverrideCursor { get; set; }
    }
}
