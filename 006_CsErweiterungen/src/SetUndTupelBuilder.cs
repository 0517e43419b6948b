using System;
using Microsoft.AnalysisServices.AdomdServer;

namespace Cs_Erweiterungen
{
    public class SetundTupelBuilder
    {
        public Set geschwister(Member element) 
        {
            Member parent = element.Parent;
            SetBuilder setB = new SetBuilder();

            // The result includes the given member itself, since it is one of its parent's
            // children.
            foreach (Member kind in parent.GetChildren())
            {
                setB.Add(new TupleBuilder(kind).ToTuple());
            }

            return setB.ToSet();
        }
    }

}
