/*
 * Lets an operation set the lower and upper bounds of a progress range and its current value.
 */
using System;

namespace ZenraTra
{
    public interface IProgress
    {
        void SetMax (int val);
        void SetMin (int val);
        void SetVal (int val);
    }
}
