/*
 * Times one synchronous call of a delegate by reading the local clock before and after, returning
 * elapsed milliseconds.
 */
using System;

namespace QuaraNo.Common
{
    public static class MeasureExecutionExtension
    {
        public static double MeasureExecution(this Action action)
        {
            DateTime tick = DateTime.Now;
            action.Invoke();
            return (DateTime.Now - tick).TotalMilliseconds;
        }
    }
}
