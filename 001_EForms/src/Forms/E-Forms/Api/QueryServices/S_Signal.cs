/*
 * Lists, creates, renames and deletes the signals of a process through the context's
 * SignalRepository, mapping entities to SignalDC contracts. A listing also reports the next id the
 * repository says is available. Names are trimmed, and must be non-blank and unique within the
 * process with case ignored. The check runs on every create, but on a rename only when the new
 * name differs by more than letter case. A create adds the entity through InsertGraph, while a
 * rename only sets the name on the loaded entity; neither path calls a save in this class.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Linq;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Signal Rest Service Implementation class
    /// </summary>
    public class SignalServices : ApiQueryServices
    {
        ///<summary>
        /// Constractor
        ///</summary>
        public SignalServices(IWebApiContext webApiContext)
        {
            _WebApiContext = webApiContext;
        }

        /// <summary>
        /// Get all signals in the process id
        /// </summary>
        /// <param name="process_id"></param>
        /// <returns></returns>
        public SignalDCListResponse Get(int process_id)
        {
            var res = _WebApiContext.SignalRepository.GetSignalsByProcessId(process_id);

            // The NextAvailableId of 1 is only a start value; it is replaced by the repository's
            // value once the list is filled.
            var result = new SignalDCListResponse()
            {
                SignalDCList = new SignalDCList(),
                NextAvailableId = 1
            };

            foreach (var s in res)
            {
                result.SignalDCList.Add(ConvertToDataContract(s));
            }
            // The id comes from the repository for this process, so a caller can offer it for the
            // next CreateOrUpdateSignal.
            result.NextAvailableId = _WebApiContext.SignalRepository.GetAvailableId(process_id);

            return result;
        }

        /// <summary>
        /// Create/Update a signal
        /// </summary>
        /// <param name="process_id"></param>
        /// <param name="signal_id"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public cf_bp_signals CreateOrUpdateSignal(int process_id, int signal_id, string name)
        {
            // A null name becomes an empty string, so the Trim and ToLowerInvariant calls below
            // cannot throw on it; on create, an empty name is then rejected by
            // CheckSignalNameInProcess.
            name = (name ?? "").Trim();

            var res = _WebApiContext.SignalRepository.GetByProcessIdSignalId(process_id, signal_id);
            // No signal with this process and signal id means a create; otherwise the found entity
            // is renamed in place.
            if (res == null)
            {
                // Create a new signal
                CheckSignalNameInProcess(process_id, name);

                res = new cf_bp_signals()
                {
                    signal_id = signal_id,
                    process_id = process_id,
                    name = name,
                    is_deleted = 0,
                };
                _WebApiContext.SignalRepository.InsertGraph(res);
            }
            else
            {
                // Update an existing signal
                if (name.ToLowerInvariant() != res.name.ToLowerInvariant())
                {
                    CheckSignalNameInProcess(process_id, name);
                }
                res.name = name;
            }

            return res;
        }

        /// <summary>
        /// Delete a signal
        /// </summary>
        /// <param name="process_id"></param>
        /// <param name="signal_id"></param>
        public void Delete(int process_id, int signal_id)
        {
            _WebApiContext.SignalRepository.Delete(process_id, signal_id);
        }

        private void CheckSignalNameInProcess(int process_id, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NAME_CANNOT_BE_EMPTY);
            }

            // The whole signal list of the process is loaded and compared case-insensitively, so
            // "Review" clashes with an existing "REVIEW".
            var loadedSignals = _WebApiContext.SignalRepository.GetSignalsByProcessId(process_id).ToList();
            if (loadedSignals.Any(s => string.Equals(s.name, name, System.StringComparison.InvariantCultureIgnoreCase)))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NAME_ALREADY_EXISTS);
            }
        }

        public SignalDC ConvertToDataContract(cf_bp_signals cf_signal)
        {
            // A null entity maps to a null contract instead of throwing.
            if (cf_signal != null)
            {
                return new SignalDC()
                {
                    SignalId = cf_signal.signal_id,
                    ProcessId = cf_signal.process_id,
                    Name = cf_signal.name
                };
            }

            return null;
        }

    }
}
