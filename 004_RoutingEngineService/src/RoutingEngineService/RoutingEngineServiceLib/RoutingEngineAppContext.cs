/*
 * Holds per-request routing state on top of a ServiceContext: the logged-on user, the external
 * submitter, some flags and the response. It exposes that state through the static Current
 * property. Inside a WCF call, the context lives as an OperationContext extension that the message
 * inspector adds for each request. Outside a call, Current falls back to a thread-static context
 * from the task factory. Removing the extension triggers Detach, which disposes the context.
 * FormsHost loads the configured host once, normalizes it and caches it.
 */
using QuaraZo.DataObjects;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Data.Common;
using System.ServiceModel;
using QuaraZo.Service;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;

namespace QuaraZo.Routing
{
    public class RoutingEngineAppContext : ServiceContext, IExtension<OperationContext>
    {
        /// <summary>
        /// Null means the host has not been loaded yet, so the next FormsHost read queries the
        /// options.
        /// </summary>
        private string _FormHost = null;
        #region Properties

        public int CurrentLogonFormUser { get; set; }

        public ExternalSubmitter ExternalSubmitter { get; set; }

        public bool IsSubmissionDataStored { get; set; }

        public bool IsSyncTrigger { get; set; }

        public bool ReturnValueForManualTrigger { get; set; }

        public RoutingResponseParameters RoutingResponse { get; set; }

        #endregion

        #region Constructor

        public RoutingEngineAppContext() : base() { }
        public RoutingEngineAppContext(IFormsEntities dbContext) : base(dbContext) { }

        #endregion

        #region Properties & Methods

        public static new RoutingEngineAppContext Current
        {
            get
            {
                if (OperationContext.Current == null)
                {
                    // With no WCF operation on this thread, the thread-static context is used; the
                    // cast throws if that field holds an object of another type.
                    return (RoutingEngineAppContext)(object)FormsTaskFactory.threadStaticFormsAppContext;
                }
                // Find returns null when no RoutingEngineAppContext extension was added to this
                // operation.
                return OperationContext.Current.Extensions.Find<RoutingEngineAppContext>();
            }
        }

        public void Attach(OperationContext owner) { }

        public void Detach(OperationContext owner)
        {
            // WCF calls Detach when the extension is removed, as BeforeSendReply does, so the
            // context is disposed at the end of each request.
            Dispose();
        }

        public string FormsHost
        {
            get
            {
                if (_FormHost == null)
                {
                    // Options are read through the context returned by Current, which need not be
                    // this instance.
                    IOptionRepository optionRepo = new OptionRepository(Current);
                    string formsHost = optionRepo.GetFormsOptions(OptionKeys.FormsHost, false);
                    if (string.IsNullOrEmpty(formsHost))
                    {
                        // Nothing is cached on this path, so every later read queries the options
                        // again.
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_LFLIC_INVALID_HOST);
                    }
                    else
                    {
                        if (formsHost.EndsWith("/"))
                        {
                            formsHost = formsHost.Substring(0, formsHost.Length - 1);
                        }
                        _FormHost = formsHost.ToLower();
                    }
                }
                return _FormHost;
            }
            set
            {
                // Assigning null makes the next read reload the host from the options.
                _FormHost = value;
            }
        }

        public void Initiate(RoutingRequestParameters routingRequestParam)
        {
            this.CurrentLogonFormUser = routingRequestParam.CurrentLogonUser;
            this.ExternalSubmitter = routingRequestParam.ExternalSubmitter;
        }

        public void Initiate(RoutingCallbackNotification notification)
        {
            this.CurrentLogonFormUser = notification.CurrentLogonUser;
            this.ExternalSubmitter = notification.ExternalSubmitter;
        }
        #endregion

        /// <summary>
        /// Method to verify if DB can be connected
        /// </summary>
        public bool CheckDbConnection()
        {
            //make sure object isn't null
            if (this._dbContext == null)
            {
                // A missing database context is reported as an authorization failure rather than
                // as a connection failure.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_LFLIC_AUTHORIZATION_FAILED);
            }

            DbConnection conn = _dbContext.ConvertToObjectContext().Connection;
            try
            {
                // If the database cannot be reached, Open throws; the exception propagates and the
                // finally block still closes the connection.
                conn.Open();
                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                conn.Close();
            }
        }


    }
}
