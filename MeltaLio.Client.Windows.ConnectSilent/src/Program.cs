/*
 * Command-line entry point that decodes a Base32 silent installer code into space-separated
 * key:value tokens. It checks that the first two keys are O and U, then passes their values to
 * AgentConnectUtil.Connect as the organisation id and the value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MeltaLio.Common.Security;

namespace MeltaLio.Client.Windows.ConnectSilent
{
    class Program
    {
        static void Main(string[] args)
        {
            // Check input value
            if (args.Length != 1)
            {
                Console.WriteLine("Error: Input paramters required is: Silent installer code");
                return;
            }

            // The raw argument is appended straight after the message with no separator.
            string formatError = "Silent installer code format is wrong." + args[0];
            string decodedStr = "";

            try
            {
                Base32Encoder encoder = new Base32Encoder();
                var decoded = encoder.Decode(args[0]);

                decodedStr = Encoding.ASCII.GetString(decoded);
            }
            catch (Exception)
            {
                Console.WriteLine(formatError);
                return;
            }

            string sep = @" ";
            // RemoveEmptyEntries means runs of spaces produce no empty tokens.
            string[] words = decodedStr.Split(new string[] { sep }, StringSplitOptions.RemoveEmptyEntries);

            List<String> optionstList = new List<String>();
            List<String> valList = new List<String>();


            foreach (var item in words)
            {
                // A token without a colon is a format error.
                if (item.IndexOf(':') < 0)
                {
                    Console.WriteLine(formatError);
                    return;
                }
                // Splits at the first colon only, so a value may itself contain colons. For
                // example, O:12 U:a:b gives keys O and U with values 12 and a:b.
                optionstList.Add( item.Substring(0, item.IndexOf(':') ));
                valList.Add(item.Substring(item.IndexOf(':')+1));
            }

            // Tokens after the first two are accepted but unused.
            if (optionstList.Count < 2 || optionstList[0] != "O" || optionstList[1] != "U")
            {
                Console.WriteLine(formatError);
                return;
            }

            // Connect with the device
            AgentConnectUtil connectUtil = new AgentConnectUtil();
            // The bool result of Connect is ignored.
            connectUtil.Connect(valList[0], valList[1]);
        }
    }
}
