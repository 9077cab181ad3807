/*
 * Base for queues that deliver statistics messages from one background thread. Send enqueues under
 * a lock; the thread started by Start polls every 10 ms, peeks at the head, routes it by type
 * through Dispatch to the abstract Send overrides and dequeues it only after one returns true.
 * Stop signals the thread, which exits at its next poll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;

namespace Downloader.StatisticsMessaging {
	public abstract class StatisticsMessagingQueue : IStatisticsMessagingQueue {
		protected ManualResetEvent shouldQuit = new ManualResetEvent(false);

		protected Queue<IStatisticsMessage> messages = new Queue<IStatisticsMessage>();

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public string Source { get; set; }

		public string Url { get; set; }

		public virtual void Start() {
			new Thread(
				() => {
					log.Info("Statistics messaging queue is started.");

					// WaitOne(10) returns true once Stop sets the event, ending the loop after the
					// current dispatch.
					while (!shouldQuit.WaitOne(10)) {
						if (messages.Count <= 0)
							continue;

						IStatisticsMessage statisticsMessage;
						lock (messages)
							statisticsMessage = messages.Peek();

						// A failed dispatch leaves the message at the head and waits one second,
						// so it is retried before anything queued behind it.
						if (Dispatch(statisticsMessage))
							lock (messages)
								messages.Dequeue();
						else
							Thread.Sleep(1000);

					}

					log.Info("Statistics messaging queue has stopped.");
				}
			) {
				IsBackground = true
			}.Start();
		}

		public virtual void Stop() {
			shouldQuit.Set();
			log.Info("Statistics messaging queue stop is required.");
		}

		/// <summary>
		/// True when every message handed to Send has been delivered.
		/// </summary>
		public bool IsEmpty {
			get {
				lock (messages)
					return messages.Count == 0;
			}
		}

		public virtual void Send(IStatisticsMessage message) {
			lock (messages)
				messages.Enqueue(message);
		}

		/// <summary>
		/// Any message type not listed returns false.
		/// </summary>
		public virtual bool Dispatch(IStatisticsMessage message) {
			var isHandled = false;
			switch (message) {
				case ActionMessage _:
					isHandled = SendAction(message as ActionMessage);
					break;
				case ExceptionMessage _:
					isHandled = SendException(message as ExceptionMessage);
					break;
				case SysInfoMessage _:
					isHandled = SendSysInfo(message as SysInfoMessage);
					break;
				case FileMessage _:
					isHandled = SendFile(message as FileMessage);
					break;
			}

			return isHandled;
		}

		public abstract bool SendAction(ActionMessage message);

		public abstract bool SendException(ExceptionMessage message);

		public abstract bool SendSysInfo(SysInfoMessage message);

		public abstract bool SendFile(FileMessage message);
	}
}
