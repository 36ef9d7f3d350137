// Stand-in for the installed application that the launcher starts once its files are up to date.
class App { static void Main() { System.Console.WriteLine("App started from " + System.AppDomain.CurrentDomain.BaseDirectory); } }
