// Starts the example host and reads its commands from standard input, one a line, until quit or the
// end of input.
using System;

Host host = new Host(Console.Out);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    host.Run(line);
}
host.Quit();
