/*
 * Opens WCF client channels within a time limit and checks certificates against a configured
 * thumbprint. GetProxyWithCredentials builds the channel factory from Config.ConfigFilePath and
 * the endpoint name. It then opens the channel on a thread-pool thread and waits up to timeout
 * seconds. A channel not Opened by then ends in a FaultException. CloseProxy closes a
 * communication object and ignores any error.
 */
using System;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace ZALVAVIA.Automator.Globals
{
	public class ServiceX509CertificateValidator : X509CertificateValidator
	{
		public override void Validate(X509Certificate2 certificate)
		{



			// The compare ignores case, so the setting may be written in either case. A missing
			// setting comes back as null, which never equals the hash, so every certificate is
			// then rejected.
			if (!certificate.GetCertHashString().Equals(Config.GetAppSetting("X509Certificate2_ThumbPrint"), StringComparison.InvariantCultureIgnoreCase))
			{
				Logg.Error("Certificate hash is invalid!");
				throw ExceptionHandling.CreateFaultException("Certificate hash is invalid!", false, new string[0]);
			}

		}

	}

	public static class WCF
	{

		public static T GetProxy<T>(int timeout, string serverEndpointName)
		{
			return GetProxyWithCredentials<T>(timeout, serverEndpointName,null,null);
		}

		public static T GetProxyWithCredentials<T>(int timeout, string serverEndpointName, string userName, string password)
		{
			var factory = new CustomChannelFactory<T>(Config.ConfigFilePath, serverEndpointName);


			if(!string.IsNullOrEmpty(userName))
				factory.Credentials.UserName.UserName = userName;

			if (!string.IsNullOrEmpty(password))
				factory.Credentials.UserName.Password = password;


			var proxy = factory.CreateChannel();

			

			// Per-call locals, so two GetProxy calls running at once keep their own
			// wait handle and worker thread.
			var waitHandle = new AutoResetEvent(false);
			Thread currentPendingWorkerThread = null;

			WaitCallback workerthread = delegate(object oProxy)
			{
				currentPendingWorkerThread = Thread.CurrentThread;
				var openProxy = (T)oProxy;
				try
				{
					((ICommunicationObject)openProxy).Open();
					waitHandle.Set();
				}
				catch (Exception ex)
				{
					Logg.Exc(ex);

					try
					{
						CloseProxy(openProxy);
					}
					catch
					{
					}
				}
				currentPendingWorkerThread = null;
			};

			ThreadPool.QueueUserWorkItem(workerthread, proxy);

			// Success is judged by the channel state, not by this wait. A failed open never sets
			// the handle, so the caller waits the full timeout before the FaultException.
			waitHandle.WaitOne(timeout * 1000);

			if (!((ICommunicationObject)proxy).State.Equals(CommunicationState.Opened))
			{

				if (currentPendingWorkerThread != null)
				{
					try
					{
						currentPendingWorkerThread.Abort();
					}
					catch
					{
					}
				}

				throw new FaultException("Service not available");
			}


			return proxy;

		}


		internal static void CloseProxy<I>(I t)
		{
			var cl = t as ICommunicationObject;

			if (cl != null)
			{
				try
				{
					cl.Close();
					cl = null;
				}
				catch
				{
				}
			}
		}


	}
}
