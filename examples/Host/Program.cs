using System;

// Starts the scene, then reads commands from standard input, one a line (see README.md)
public static class Program
{
    public static void Main()
    {
        Host host = new Host();
        string line;
        while (!host.Quit && (line = Console.ReadLine()) != null)
        {
            if (Console.IsInputRedirected)
            {
                Console.WriteLine("> " + line);
            }
            try
            {
                host.Do(line);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + (e.InnerException ?? e));
            }
        }
    }
}
