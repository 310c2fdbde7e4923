using System;
using System.Collections.Generic;

namespace QuaraZo.Routing
{
    internal partial class RoutingDispatcher
    {
        /// <summary>
        /// Executes one current step of the routing in its worker instance: the step's count in the worker instance's
        /// path (carried over from the worker instance before it) must stay under the option ProcessLoopThreshold, else
        /// the process is in a dangerous loop and stops; a worker instance that the step leaves to be written back is
        /// saved at once (a subprocess started from it needs its id). An error ends the instance (HandleExecutionException).
        /// </summary>
        private void ExecuteStep(KeyValuePair<int, FlowObject> currentStep, ref Exception executionException)
        {
            try
            {
                var procInst = RoutingContext.RoutingProcessInstanceList[currentStep.Key];
                if (!RoutingContext.stepOccurCount.ContainsKey(currentStep.Key) && procInst.cf_bp_worker_instances_prev != null)
                {
                    int? previousInstanceId = procInst.cf_bp_worker_instances_prev.instance_id;
                    RoutingContext.CarryOverCacheForNewWorkerInstance(previousInstanceId, currentStep.Key);
                    RoutingContext.DeleteSourceInstance(previousInstanceId);
                }
                if (checkIfLoopStepCountIsExceeded(currentStep.Key, currentStep.Value.StepId))
                {
                    dangerousLoop = true;
                    throw new InvalidOperationException(string.Format("The step {0} ran {1} times in the process instance {2}: the process loops (option ProcessLoopThreshold).",
                        currentStep.Value.StepId, GetMaxProcessLoopIterations(), RoutingContext.MainProcessInstanceId));
                }
                incrementLoopStepCountByOne(currentStep.Key, currentStep.Value.StepId);

                currentStep.Value.Execute(currentStep.Key, RoutingContext);
                SyncRoutingContextImmediately(currentStep.Key);
            }
            catch (Exception ex)
            {
                HandleExecutionException(ex, currentStep, ref executionException);
            }
        }
    }
}
