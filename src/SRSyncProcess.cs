using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using WebSafetyAnalyser.Processes;
using WebSafetyAnalyser.DAL;

namespace WebSafetyAnalyser
{
	/// <summary>
	/// Classe responsável pelo disparo dos processos de sincronização e rastreabilidade.
	/// </summary>
	public class SRSyncProcess
	{
		// eventos
		public delegate void P1Handler(object sender, CustomEventArgs ca);
		public delegate void P2Handler(object sender, CustomEventArgs ca);
		public delegate void P3Handler(object sender, CustomEventArgs ca);
		public delegate void FP3Handler(object sender, CustomEventArgs ca);
		public delegate void P4Handler(object sender, CustomEventArgs ca);
		public delegate void FP4Handler(object sender, CustomEventArgs ca);
		
		public event P1Handler P1;
		public event P2Handler P2;
		public event P3Handler P3;
		public event FP3Handler FP3;
		public event P4Handler P4;
		public event FP4Handler FP4;

		// enumerção que deverá ser passada para os métodos start e stop
		public enum Process {P1, P2, P3, FP3, P4, FP4};

		/// <summary>
	    /// Properties dos segundos inteiros para chamar o método start
	    /// </summary>
	    public int TimeoutP1
        {
            set
            {
                // The setters take seconds and store milliseconds, for example 30 becomes 30000.
                // A start overload that takes a timeout replaces the value set here; start(process)
                // keeps it.
                timeoutP1 = value * 1000;
            }
        }
			
        public int TimeoutP2
        {	
            set
            {
                timeoutP2 = value * 1000;
            }
        }
        
        public int TimeoutP3
        {	
            set
            {
                timeoutP3 = value * 1000;
            }
        }

        public int TimeoutP4
        {	
            set
            {
                timeoutP4 = value * 1000;
            }
        }

		// thread de cada processo em execução
		private Dictionary<Process, Thread> runningProcesses;
		
		// DataHora para P2 e P3
		private DateTime startDate;
		
		/// <summary>
		/// Each schedule keeps its own cursor so P3 and P4 advance independently. The FP values are
		/// read once by the one-shot runs.
		/// </summary>
		private DateTime startDateP2;
		private DateTime startDateP3;
		private DateTime startDateFP3;
		private DateTime startDateP4;
		private DateTime startDateFP4;
		
		// timeout em milisegundos para os Windows Services P1, P2 e P3; -1 enquanto nenhum foi dado
		private int timeout = -1;
		/// <summary>
		/// These are milliseconds. The value passed to start() is multiplied by 1000 without an
		/// overflow check, so anything above about 2147483 seconds wraps around.
		/// </summary>
		private int timeoutP1 = 1000;
		private int timeoutP2 = 1000;
		private int timeoutP3 = 1000;
		private int timeoutP4 = 1000;
		
		// dias de atraso no P4
		private int daysBehind; 

		// Flag que indica se serão enviados e-mails de teste ou não
		private bool sendEmails;
		
		// Flag que indica se será rodado em modo de teste
		private bool testMode;
		
		// Flag que indica se serão ignoradas as posições repetidas (mesma posição lat-long e mesma hora no mesmo veículo)
		private bool ignoreRepeatedPositions;
		
		// flags usadas para encerrar os Windows Services P1, P2 e P3
		private bool keepProcessP1;
		private bool keepProcessP2;
		private bool keepProcessP3;
		private bool keepProcessP4;
		
		public SRSyncProcess()
		{
			runningProcesses = new Dictionary<Process, Thread>();
		}
		
		#region métodos públicos -> start() e stop()
		
		/// <summary>
		/// The timeout and startDate fields are shared by all starters, so calls from different
		/// threads can race before the thread reads them.
		/// </summary>
		public bool startP4(Process process, int timeout, DateTime startDate, int daysBehind)
		{
			startDateP4 = startDate;
			startDateFP4 = startDate;
			this.startDate = startDate;
			this.timeout = timeout;
			this.daysBehind = daysBehind;
			return this.start(process);		
		}
		
		
		public bool startP2(Process process, int timeout, DateTime startDate,bool testMode, bool sendEmails, bool ignoreRepeatedPositions)
		{
			startDateP2 = startDate;
			this.startDate = startDate;
			this.timeout = timeout;
			this.testMode = testMode;
			this.sendEmails = sendEmails;
			this.ignoreRepeatedPositions = ignoreRepeatedPositions;
			return this.start(process);		
		}

		public bool start(Process process, int timeout, DateTime startDate,bool testMode, bool sendEmails, bool ignoreRepeatedPositions)
		{
			startDateP3 = startDate;
			startDateFP3 = startDate;
			this.startDate = startDate;
			this.timeout = timeout;
			this.testMode = testMode;
			this.sendEmails = sendEmails;
			this.ignoreRepeatedPositions = ignoreRepeatedPositions;
			return this.start(process);		
		}
		public bool start(Process process, int timeout)
		{
			this.timeout = timeout;
			return this.start(process);		
		}
		
		/// <summary>
		/// Realiza o disparo do thread
		/// </summary>
		/// <param name="process">
		/// Processo desejado: Process.P1, Process.P2, Process.P3, Process.FP3, Process.P4, Process.FP4
		/// </param>
		/// <returns>
		/// true se disparou o thread, false se já existia um thread rodando.
		/// </returns>
		public bool start(Process process)
		{
			bool r = false;
			// A process already in the dictionary is not restarted, and the call returns false.
			if(!this.runningProcesses.ContainsKey(process))
			{
				
				switch (process) {
						
					case Process.P1:
						this.keepProcessP1 = true;
						if (this.timeout >= 0) this.timeoutP1 = this.timeout * 1000;
						Thread processP1 = new Thread(this.ProcessP1);
						processP1.Start();
						this.runningProcesses.Add(Process.P1, processP1);
						
						r = true;
						break;	
						
					case Process.P2:
						this.keepProcessP2 = true;
						if (this.timeout >= 0) this.timeoutP2 = this.timeout * 1000;
						Thread processP2 = new Thread(this.ProcessP2);
						processP2.Start();
						this.runningProcesses.Add(Process.P2, processP2);
						
						r = true;
						break;
	
					case Process.P3:
						this.keepProcessP3 = true;
						if (this.timeout >= 0) this.timeoutP3 = this.timeout * 1000;
						Thread processP3 = new Thread(this.ProcessP3);
						processP3.Start();
						this.runningProcesses.Add(Process.P3, processP3);

						r = true;
						break;
						
					case Process.FP3:
						this.keepProcessP3 = true;
						if (this.timeout >= 0) this.timeoutP3 = this.timeout * 1000;
						Thread processFP3 = new Thread(this.ProcessFP3);
						// Forced runs are not added to the dictionary, so they can run alongside
						// P3 and each other, and stop() and stopAll() cannot see them. Setting
						// keepProcessP3 also affects a running P3 loop.
						processFP3.Start();
						
						r = true;
						break;

					case Process.P4:
						this.keepProcessP4 = true;
						if (this.timeout >= 0) this.timeoutP4 = this.timeout * 1000;
						Thread processP4 = new Thread(this.ProcessP4);
						processP4.Start();
						this.runningProcesses.Add(Process.P4, processP4);

						r = true;
						break;
						
					case Process.FP4:
						this.keepProcessP4 = true;
						if (this.timeout >= 0) this.timeoutP4 = this.timeout * 1000;
						Thread processFP4 = new Thread(this.ProcessFP4);
						processFP4.Start();

						r = true;
						break;

				}
			}
			// The timeout given to an overload is used once, so a later start(process) keeps the
			// value set through TimeoutP1..TimeoutP4.
			this.timeout = -1;
			return r;
		}
		
		/// <summary>
		/// Dispara a flag para parar o processo e realiza o Thread.Join
		/// </summary>
		/// <param name="process">
		/// Processo desejado: Process.P1, Process.P2, Process.P3 ou Process.P4
		/// </param>
		/// <returns>
		/// true se parou o thread, false se não existia o thread.
		/// </returns>
		public bool stop(Process process)
		{			
			bool r = false;
			// FP3 and FP4 have no case here because they are never in the dictionary.
			if(this.runningProcesses.ContainsKey(process))
			{
				switch (process) {
						
					case Process.P1:
						this.keepProcessP1 = false;
						// The thread may be mid-run or sleeping up to its timeout; it is removed
						// from the dictionary only once it has ended, so a restart cannot run
						// beside it.
						this.runningProcesses[Process.P1].Join();
						r = true;
						this.runningProcesses.Remove(Process.P1);
						break;
						
					case Process.P2:
						this.keepProcessP2 = false;
						this.runningProcesses[Process.P2].Join();
						this.runningProcesses.Remove(Process.P2);
						r = true;
						break;
	
					case Process.P3:
						this.keepProcessP3 = false;
						this.runningProcesses[Process.P3].Join();
						this.runningProcesses.Remove(Process.P3);						
						r = true;
						break;

					case Process.P4:
						this.keepProcessP4 = false;
						this.runningProcesses[Process.P4].Join();
						this.runningProcesses.Remove(Process.P4);
						r = true;
						break;
				}
			}
			return r;
		}
		
		#endregion
		
		#region métodos privados invocados pelos Threads (Runnables)
		
		private void ProcessP1()
		{
			ProcessP1 pP1 = new ProcessP1();
				
			// The flag is read without locking or volatile, so stopping depends on the thread
			// seeing the write.
			while(this.keepProcessP1) {
				pP1.run();
				P1?.Invoke(this, new CustomEventArgs(DateTime.Now.ToString()));
				Thread.Sleep(this.timeoutP1);
			}			
		}

		private void ProcessP2()
		{
			ProcessP2 pP2 = new ProcessP2();
			
			while(this.keepProcessP2) {
				pP2.StartDate = this.startDateP2;
				pP2.run();
				P2?.Invoke(this, new CustomEventArgs(DateTime.Now.ToString()));
				Thread.Sleep(this.timeoutP2);
			}
		}

		private void ProcessP3()
		{
			ProcessP3 pP3 = new ProcessP3();
			
			while(this.keepProcessP3) {
				DateTime now = DateTime.Now;
				// The export for startDateP3 runs only after that moment has passed, then the
				// cursor moves one day on. If runs fall behind, each loop catches up by one day.
				if(now > this.startDateP3) {
					pP3.ExportDate = this.startDateP3;
					pP3.IsTestMode = this.testMode;
					pP3.IsSendEmails = this.sendEmails;
					pP3.IsToIgnoreRepeatedPositions = this.ignoreRepeatedPositions;
					pP3.IsForce = false;
					pP3.run();
					P3?.Invoke(this, new CustomEventArgs(DateTime.Now.ToString()));
					this.startDateP3 = this.startDateP3.AddDays(1);
				}
				Thread.Sleep(this.timeoutP3);
			}
		}

		private void ProcessFP3()
		{
			ProcessP3 pFP3 = new ProcessP3();
			pFP3.ExportDate = this.startDateFP3;
			pFP3.IsTestMode = this.testMode;
			pFP3.IsSendEmails = this.sendEmails;
			pFP3.IsToIgnoreRepeatedPositions = this.ignoreRepeatedPositions;
			pFP3.IsForce = true;
			pFP3.run();
			FP3?.Invoke(this, new CustomEventArgs(DateTime.Now.ToString()));
		}

		private void ProcessP4()
		{
			ProcessP4 pP4 = new ProcessP4();
			
			while(this.keepProcessP4) {
				DateTime now = DateTime.Now;
				if(now > this.startDateP4) {
					pP4.ExportDate = this.startDateP4;
					pP4.DaysBehind = this.daysBehind;
					pP4.IsForce = false;
					pP4.run();
					P4?.Invoke(this, new CustomEventArgs(DateTime.Now.ToString()));
					this.startDateP4 = this.startDateP4.AddDays(1);
				}
				Thread.Sleep(this.timeoutP4);
			}
		}

		private void ProcessFP4()
		{
			ProcessP4 pFP4 = new ProcessP4();
			pFP4.ExportDate = this.startDateFP4;
			pFP4.DaysBehind = this.daysBehind;
			pFP4.IsForce = true;
			pFP4.run();
			FP4?.Invoke(this, new CustomEventArgs(DateTime.Now.ToString()));
		}
		
		#endregion
		
		/// <summary>
		/// Para os processos que estiverem rodando
		/// </summary>
		public void stopAll()
		{
			// Abort is used here instead of the keep flags.
			foreach (KeyValuePair<Process, Thread> kvp in this.runningProcesses)
			{
			    try {
			    	kvp.Value.Abort();
			    	kvp.Value.Join();
			    } catch(Exception) {
			    	// ignored
			    }
			}
			this.runningProcesses.Clear();
		}
	}
}
