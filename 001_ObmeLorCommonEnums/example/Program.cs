/*
 * Prints the member name that the second argument's number has in the enum named by the first,
 * returning 0 on a match, 1 when no member has that value and 2 for bad usage.
 */
using System;
using ObmeLor.Common.Enums;

namespace EnumsExample
{
    /// <summary>
    /// Names the member of one of the enums that a number stands for: -- &lt;EnumName&gt; &lt;number&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The name is looked up only in the ObmeLor.Common.Enums namespace of the assembly
            // holding Games. A wrong argument count leaves type null, so args[1] is never read.
            Type type = args.Length == 2 ? typeof(Games).Assembly.GetType("ObmeLor.Common.Enums." + args[0]) : null;
            int number = 0;
            if (type == null || !int.TryParse(args[1], out number))
            {
                Console.WriteLine("usage: -- <MessageTypes|GamePlatformTypes|Games|Services> <number>");
                return 2;
            }

            if (!Enum.IsDefined(type, number))
            {
                Console.WriteLine(number + " names no " + type.Name + " member");
                return 1;
            }

            Console.WriteLine(Enum.GetName(type, number));
            return 0;
        }
    }
}
