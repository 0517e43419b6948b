/*
 * Filters a set with an MDX expression given as text, keeping each tuple, in set order, whose
 * evaluation is true.
 */
using Microsoft.AnalysisServices.AdomdServer;

namespace Cs_Erweiterungen
{
    public class Expression_Beispiel
    {
        public static Set MengenFilter(Set menge, string filter)
        {
            SetBuilder mengenbuilder = new SetBuilder();
            Expression filterexpression = new Expression(filter);

            foreach (Tuple tuple in menge)
            {
                // Unboxing to bool throws if the result is not a boolean.
                if ((bool) filterexpression.Calculate(tuple)==true)
                {
                    mengenbuilder.Add(tuple);
                }
            }

            return mengenbuilder.ToSet();
        }
    }
}
