/*
 * Command-line entry point. With no arguments it prints usage, and with "import" it loads one file
 * through ProcessP4 and exits. Otherwise it builds one SRSyncProcess and wires all six completion
 * events to console output. It then parses the process name and timeout, starts that process with
 * the extra arguments its kind needs, and blocks on console input before stopping it.
 */
using System;
using WebSafetyAnalyser.DAL;
using WebSafetyAnalyser.Processes;

namespace WebSafetyAnalyser
{
	/// <summary>
	/// Arranque: um processo por execução, parado com Enter ou no fim da entrada.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length == 0) {
				Console.WriteLine("Uso: WebSafetyAnalyser.exe P1 <timeout> | P2|P3|FP3 <timeout> <data> <modoTeste> <enviarEmails> <ignorarPosicoesRepetidas> | P4|FP4 <timeout> <data> <diasAtras> | import <ficheiro.xml>");
				return;
			}
			if (args[0] == "import") {
				// args[1] must be present; a bare "import" makes this indexer throw
				// IndexOutOfRangeException.
				new ProcessP4().runImport(args[1]);
				Console.WriteLine("Importado: " + args[1]);
				return;
			}

			SRSyncProcess sync = new SRSyncProcess();
			sync.P1 += delegate(object sender, CustomEventArgs ca) { Console.WriteLine("P1 " + ca.Message); };
			sync.P2 += delegate(object sender, CustomEventArgs ca) { Console.WriteLine("P2 " + ca.Message); };
			sync.P3 += delegate(object sender, CustomEventArgs ca) { Console.WriteLine("P3 " + ca.Message); };
			sync.FP3 += delegate(object sender, CustomEventArgs ca) { Console.WriteLine("FP3 " + ca.Message); };
			sync.P4 += delegate(object sender, CustomEventArgs ca) { Console.WriteLine("P4 " + ca.Message); };
			sync.FP4 += delegate(object sender, CustomEventArgs ca) { Console.WriteLine("FP4 " + ca.Message); };

			// Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
			// not a member, such as "p1".
			SRSyncProcess.Process process = (SRSyncProcess.Process)Enum.Parse(typeof(SRSyncProcess.Process), args[0]);
			int timeout = Int32.Parse(args[1]);
			switch (process) {
				case SRSyncProcess.Process.P1:
					sync.start(process, timeout);
					break;
				case SRSyncProcess.Process.P2:
					sync.startP2(process, timeout, DateTime.Parse(args[2]), Boolean.Parse(args[3]), Boolean.Parse(args[4]), Boolean.Parse(args[5]));
					break;
				case SRSyncProcess.Process.P3:
				case SRSyncProcess.Process.FP3:
					sync.start(process, timeout, DateTime.Parse(args[2]), Boolean.Parse(args[3]), Boolean.Parse(args[4]), Boolean.Parse(args[5]));
					break;
				// Covers P4 and FP4, plus any other enum member; args[3] is read as the whole
				// number of days back that startP4 takes.
				default:
					sync.startP4(process, timeout, DateTime.Parse(args[2]), Int32.Parse(args[3]));
					break;
			}

			// Os processos forçados (FP3, FP4) terminam sozinhos; os outros param aqui.
			Console.ReadLine();
			sync.stop(process);
		}
	}
}
