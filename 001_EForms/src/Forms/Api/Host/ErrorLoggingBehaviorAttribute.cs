using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using QuaraZo.Api.DataContract.Status;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using WebCommonCtrls;
using E_Forms.Infrastructure;

namespace E_Forms.Api.Host
{
	/// <summary>
	/// Handling unhandled exceptions.
	/// NOTE: this will only work for WCF. If an error is thrown from an MVC controller (independent of the API <see cref="QuaraZo.Api.LfFormService"/>), then
	/// it'll need to be handled in MVC separately.
	/// For example, see <see cref="Controllers.HomeController.HandleError(Exception)"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ErrorLoggingBehaviorAttribute : Attribute, IErrorHandler, IServiceBehavior
	{

		#region IErrorHandler Implementation

		/// <summary>
		/// Runs after the fault has gone back to the client. It only logs and never changes the
		/// response.
		/// </summary>
		bool IErrorHandler.HandleError(Exception error)
		{
			CommonUtility.IgnoreExceptions(() =>
			{
				if (error is WebFaultException<ApiException> serviceFault && serviceFault.Detail.Handled)
				{
					// No need to log this fault, since it's expected to occur.
					// An example is phantoms not being able to start the web host; it should be handled and presented as a yellow triangle in the instance list.
					return;
				}
				// Errors with this HResult are logged as a database connectivity error that wraps
				// the original. All other errors are logged as thrown.
				if (error.HResult == -2146233087)
				{
					// this is the text version of the database sql error message
					FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(error, FormsErrorCode.DatabaseConnectivityError));
				}
				else
				{
					FormsLoggingService.Current.HandleError(FormsAppContext.Current, error);
				}
				
			});
			// Returning false keeps WCF's default handling of the session and instance context.
			return false;
		}

		/// <summary>
		/// Left empty so that a fault built from a WebFaultException reaches the client unchanged,
		/// with its status code and detail.
		/// </summary>
		void IErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
		}

		#endregion

		#region IServiceBehavior Implementation

		void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
		{
			foreach (ChannelDispatcherBase dispatcherBase in host.ChannelDispatchers)
			{
				// The cast assumes every dispatcher is a ChannelDispatcher; any other kind throws
				// InvalidCastException here. The same instance is added to each dispatcher, so it
				// must hold no per-call state.
				ChannelDispatcher channelDispatcher = (ChannelDispatcher)dispatcherBase;
				channelDispatcher.ErrorHandlers.Add(this);
			}
		}

		void IServiceBehavior.Validate(ServiceDescription description, ServiceHostBase host)
		{
			return;
		}

		void IServiceBehavior.AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
		{
			return;
		}

		#endregion
	}
}
