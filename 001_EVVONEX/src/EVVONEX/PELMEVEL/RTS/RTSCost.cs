/*
 * Defines a cost as something that is first checked against a simulation and then applied to it.
 * The extension methods run those checks or applications over a whole list of costs.
 */
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public abstract class Cost
    {
        public abstract bool Evaluate( RTSSimulation sim, List<string> messages = null );

        public abstract void Apply ( RTSSimulation sim );
    }

    public static class CostHelper
    {
        /// <summary>
        /// A null list counts as met. When messages is null, the loop stops at the first unmet
        /// cost. When a list is given, every cost is evaluated so each can add its own messages,
        /// and the result is still false if any failed.
        /// </summary>
        public static bool EvaluateAll ( this IList<Cost> costs, RTSSimulation sim, List<string> messages = null )
        {
            bool fulfilled = true;

            if ( costs != null )
            {
                for ( int i = 0; i < costs.Count; ++i )
                {
                    if ( !costs[i].Evaluate( sim, messages ) )
                    {
                        fulfilled = false;

                        if ( messages == null )
                        {
                            break;
                        }

                    }
                }
            }

            return fulfilled;
        }

        /// <summary>
        /// Applies each cost in list order without evaluating any of them; a null list does
        /// nothing.
        /// </summary>
        public static void ApplyAll( this IList<Cost> costs, RTSSimulation sim)
        {
            if ( costs != null )
            {
                for ( int i = 0; i < costs.Count; ++i )
                {
                    costs[i].Apply ( sim );
                }
            }
        }
    }
}
