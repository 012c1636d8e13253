/*
 * Starts an HTTP daemon on loopback port 80 that serves a single DataSource_Time named Time. It
 * then keeps the process alive with a console prompt until exit is typed or input ends.
 */
using System;
using TemplateDataSource;

namespace TemplateDataSource
{
    class Program
    {
        static void Main(string[] args)
        {
            DataSourceHTTPDaemon httpServer = new DataSourceHTTPDaemon(80, "127.0.0.1");
            httpServer.AddDataSource(new DataSource_Time("Time"));
            httpServer.Start();
            bool bExitLoop = false;
            string strCommand = "";
            // Only "exit" or the end of the input ends the loop; any other non-empty input is
            // reported as unknown, and blank input is ignored.
            do
            {
                Console.Write(">");
                strCommand = Console.ReadLine();
                if (strCommand == null)
                    break;
                // Commas, spaces and tabs separate words and only the first word is checked, so
                // "exit now" also ends the loop.
                char[] charSeparators = new char[] { ',', ' ', '\t' };
                string[] commandParam = strCommand.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (commandParam.Length > 0)
                {
                    if (commandParam[0] == "exit")
                    {
                        bExitLoop = true;
                    }
                    else
                    {
                        Console.WriteLine("Unknown command.");
                    }
                }
            }
            while (!bExitLoop);
            Console.WriteLine("datasource stopped.");
        }
    }
}
