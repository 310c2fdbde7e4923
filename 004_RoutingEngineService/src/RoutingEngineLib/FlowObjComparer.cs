/*
 * Ranks flow objects for sorting: boundary events and catch events other than start events come
 * first, end events second, and all other steps last, with equal ranks comparing as equal.
 */
using System.Collections.Generic;

namespace QuaraZo.Routing
{
    class FlowObjComparer : IComparer<FlowObject>
    {
        public int Compare(FlowObject x, FlowObject y)
        {
            int valueX = GetPriorityValue(x);
            int valueY = GetPriorityValue(y);
            // Ranks are only 1, 2 or 99, so the subtraction cannot overflow; a boundary event
            // against an end event gives 1 - 2 = -1, which puts the boundary event first.
            return valueX - valueY;
        }

        private int GetPriorityValue(FlowObject flow)
        {
            //first execute the boundary events and catch events
            if (flow is BoundaryEvent || (flow is CatchEvent && !(flow is StartEvent)))
            {
                return 1;
            }
            //second execute the end events
            else if (flow is EndEvent)
            {
                return 2;
            }
            else
            {
                return 99;
            }
        }
    }
}
