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

            // A top-level member such as the All member has no parent; it is its own only sibling.
            if (parent == null)
            {
                setB.Add(new TupleBuilder(element).ToTuple());
                return setB.ToSet();
            }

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
