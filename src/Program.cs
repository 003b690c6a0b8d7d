using System;

namespace Update2
{
    static class Program
    {
        [STAThread]
        static void Main() {
            // Mono shows a form after its Load, so Application.Run would fail once Form1_Load has closed it.
            new Form1().ShowDialog();
        }
    }
}
