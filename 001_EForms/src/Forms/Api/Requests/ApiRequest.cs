using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.ServiceModel.Web;
using System.Linq;
using System.Text;
using QuaraZo.Api.DataContract.Status;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using WebCommonCtrls;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.Reporting;

namespace QuaraZo.Api.Requests
{
	/// <summary>
	/// Implements the ADO.NET pattern for handling Get Requests.
	/// This pattern invokes the following virtual methods, in this sequence:
	/// <see cref="OpenSqlConnection()"/> - the child class can opt to return a connection other than MSSQL.
	/// <see cref="CreateResponseStream"/> - the child class can opt to return an explicity stream implementation.
	/// <see cref="WriteResponse"/> - the child class must implement this method to write response content.
	/// </summary>
	internal abstract class ApiRequest : IDisposable
	{
		#region Properties
		/// <summary>
		/// Returns the <see cref="WebOperationContext"/>.
		/// </summary>
		protected WebOperationContext OperationContext { get; private set; }

        /// <summary>
        /// The version of this client.
        /// If the version is unavailable or not parsable, the defalut version 9.2.0.0 will be used.
        /// </summary>
        protected Version ClientVersion
        {
            get
            {
                if (OperationContext != null)
                {
                    Version clientVersion;
                    string clientVersionHeader = OperationContext.IncomingRequest.Headers["FormClientVersion"];
                    if (!String.IsNullOrEmpty(clientVersionHeader) && Version.TryParse(clientVersionHeader, out clientVersion))
                    {
                        return clientVersion;
                    }
                }
                // Because of this default, clients that send no header never get the pre-9.2
                // conversions.
                return new Version(9, 2, 0, 0);
            }
        }

		#endregion

		#region IDisposable Implementation

		/// <summary>
		/// Responsible for disposing of this object.
		/// </summary>
		void IDisposable.Dispose()
		{
			// Cleared so a disposed request cannot reach the call's context. The stream already
			// returned by ProcessRequest is not touched.
			this.OperationContext = null;

			//Take yourself off the Finalization queue
			//to prevent finalization code for this object
			//from executing a second time.
			GC.SuppressFinalize(this);

			// Dispose of the object.
			Dispose(true);
		}

		#endregion


		/// <summary>
		/// When implemented in a child class, responsible for writing the response stream.
		/// </summary>
		/// <param name="responseStream">
		/// The streem that this child should write to.
		/// For XML-based requests, this will be a <see cref="MemoryStream"/>.
		/// For binary-based requests, this may be a <see cref="MemoryStream"/> or a <see cref="FileStream"/>.
		/// </param>
		protected abstract void WriteResponse(Stream responseStream);

		/// <summary>
		/// Processes an API request.
		/// </summary>
		public Stream ProcessRequest(WebOperationContext context)
		{
			// Must be set before the hooks run, because WriteResponse implementations read request
			// headers and set response headers through it.
			this.OperationContext = context;
			try
			{
				// The stream must be seekable, because it is rewound below before being handed
				// back.
				Stream responseStream = this.CreateResponseStream();
				this.WriteResponse(responseStream);

				// always seek to the beginning of the stream
				responseStream.Seek(0, SeekOrigin.Begin);
				return responseStream;
			}
			catch (WebFaultException wfe)
			{
				// A child can turn the fault into a normal response by returning a stream.
				// Otherwise the original fault is rethrown with its own status.
				var stream = this.HandleException(wfe as Exception);
				if (stream != null)
				{
					return stream;
				}
				// if child class doesn't override this method, just rethrow the WebFaultException
				throw;
			}
			catch (Exception ex)
			{
				// Errors the child does not handle are logged here with a fresh entity context.
				// They then reach the client as a 400 that carries the message.
				var stream = this.HandleException(ex);
				if (stream != null)
				{
					return stream;
				}
				// Stand-alone log
				using (var entityContext = new GeneralEntityContext())
				{
					FormsLoggingService.Current.HandleError(entityContext, ex);
				}
				throw new WebFaultException<ApiException>(new ApiException(ex.Message, 400, true), HttpStatusCode.BadRequest);
			}
		}

		/// <summary>	
		/// A utility method to get the value of the specified reader element as an int.
		/// If the element is NULL, use the default value.
		/// </summary>
		protected static int GetIntFromReader(DbDataReader reader, int ordinal, int defaultValue = 0)
		{
			// NULL maps to the default. A non-null value must already be of the getter's type, or
			// the typed read throws.
			if (reader.IsDBNull(ordinal))
			{
				return defaultValue;
			}
			return reader.GetInt32(ordinal);
		}

		/// <summary>	
		/// A utility method to get the value of the specified reader element as a short.
		/// If the element is NULL, use the default value.
		/// </summary>
		protected static short GetShortFromReader(DbDataReader reader, int ordinal, short defaultValue = 0)
		{
			if (reader.IsDBNull(ordinal))
			{
				return defaultValue;
			}
			return reader.GetInt16(ordinal);
		}

		/// <summary>	
		/// A utility method to get the value of the specified reader element as a byte.
		/// If the element is NULL, use the default value.
		/// </summary>
		protected static byte GetByteFromReader(DbDataReader reader, int ordinal, byte defaultValue = 0)
		{
			if (reader.IsDBNull(ordinal))
			{
				return defaultValue;
			}
			return reader.GetByte(ordinal);
		}

		/// <summary>	
		/// A utility method to get the value of the specified reader element as a bool.
		/// If the element is NULL, use the default value.
		/// </summary>
		protected static bool GetBoolFromReader(DbDataReader reader, int ordinal, bool defaultValue)
		{
			if (reader.IsDBNull(ordinal))
			{
				return defaultValue;
			}

			return reader.GetBoolean(ordinal);
		}

		/// <summary>	
		/// A utility method to get the value of the specified reader element as a string.
		/// If the element is NULL, use the default value, which is null by default.
		/// </summary>
		protected static string GetStringFromReader(DbDataReader reader, int ordinal, string defaultValue = null)
		{
			if (reader.IsDBNull(ordinal))
			{
				return defaultValue;
			}
			return reader.GetString(ordinal);
		}

        /// <summary>	
        /// A utility method to get the value of the specified reader element as a Guid.
        /// If the element is NULL, use the default value.
        /// </summary>
        protected static Guid GetGuidFromReader(DbDataReader reader, int ordinal, Guid defaultValue)
        {
            if (reader.IsDBNull(ordinal))
            {
                return defaultValue;
            }

            return reader.GetGuid(ordinal);
        }

        /// <summary>
        /// When overridden by the child class, returns the response stream to use when writing.
        /// The default implementation returns a <see cref="MemoryStream"/> instance.
        /// </summary>
        protected virtual Stream CreateResponseStream()
		{
			return new MemoryStream();
		}

		/// <summary>
		/// A child class can override this method to handle any exceptions.
		/// By default, returns null to signal the parent method to propogate the exception.
		/// </summary>
		protected virtual Stream HandleException(Exception ex)
		{
			return null;
		}

        /// <summary>
        /// Can be overridden by a child class to return some other DBConnection.
        /// By default, returns a connection based on a connection string that points to Obnevio Form's database schema.
        /// </summary>
		protected virtual DbConnection OpenSqlConnection()
		{
			// Each call opens a new connection, and the caller owns it and must dispose it.
			var connection = new SqlConnection(ConnectionString.GetString());
			connection.Open();
			return connection;
		}

		/// <summary>
		/// Helper function for creating parameters with specified constructor parameters.
		/// </summary>
		protected DbParameter CreateParameter(string parameterName, object value, DbCommand command)
		{
			// Only the name and value are set; the provider infers the parameter type from the
			// value.
			DbParameter dbParameter = command.CreateParameter();
			dbParameter.ParameterName = parameterName;
			dbParameter.Value = value;
			return dbParameter;
		}

		/// <summary>
		/// Return the database parameter prefix for the database types we currently support.
		/// </summary>
		protected string GetDatabaseParameterPrefix(System.Data.Common.DbConnection connection)
		{
			// Always "@", whatever the connection, so queries built with it use SQL Server style
			// named parameters.
			return "@";
		}

		/// <summary>
		/// Get the name of the host machine that the calling process resides on.
		/// The calling process name is supplied by the HTTP client through the "LFWF-Workflow-Host" HTTP header.
		/// </summary>
		/// <returns>The name of the host machine</returns>
		protected string GetCallingHostComputer()
		{
			// Returns null when the header is absent. Throws if called before ProcessRequest or
			// after disposal, since OperationContext is then null.
			return this.OperationContext.IncomingRequest.Headers["LFWF-Workflow-Host"];
		}

		#region private members

		//Dispose(bool disposing) executes in two distinct scenarios.
		//If disposing equals true, the method has been called directly
		//or indirectly by a user's code. Managed and unmanaged resources
		//can be disposed.
		//If disposing equals false, the method has been called by the
		//runtime from inside the finalizer and you should not reference
		//other objects. Only unmanaged resources can be disposed.
		protected virtual void Dispose(bool disposing)
		{

		}
		#endregion

		/// <summary>
		/// Child classes can override this to supply another entity context. The caller disposes
		/// it.
		/// </summary>
		protected virtual FormsEntities CreateDatabase()
		{
			return new LFFormsEntities();
		}

    }
}
