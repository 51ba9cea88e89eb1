/*
 * Runs two small methods that each take a start time, report entry to CaldeRel, do their work,
 * then report exit with the current time and that same start time, so each exit record can give
 * how long the call took.
 */
namespace Example
{
    using System;
    using System.Reflection;
    using System.Security.Principal;

    using MinoTia.Tracing;

    internal static class Program
    {
        private static void Main()
        {
            // A desktop app traces as the user who runs it.
            AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            Greet("world");
            Console.WriteLine("2 + 3 = " + Add(2, 3));
        }

        private static void Greet(string name)
        {
            var start = DateTime.Now;
            CaldeRel.Entry(MethodBase.GetCurrentMethod(), start);
            Console.WriteLine("Hello, " + name);
            CaldeRel.Exit(MethodBase.GetCurrentMethod(), DateTime.Now, start);
        }

        private static int Add(int a, int b)
        {
            var start = DateTime.Now;
            CaldeRel.Entry(MethodBase.GetCurrentMethod(), start);
            var sum = a + b;
            // Exit comes before the return, so the sum is kept in a local and returned after the
            // exit record is written.
            CaldeRel.Exit(MethodBase.GetCurrentMethod(), DateTime.Now, start);
            return sum;
        }
    }
}
