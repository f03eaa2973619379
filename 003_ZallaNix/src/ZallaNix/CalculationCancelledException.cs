using System;

namespace ZallaNix
{

    /// <summary>
    /// Raised when the user has asked a running calculation to stop and the calculation
    /// has reached a checkpoint.
    /// </summary>
    internal sealed class CalculationCancelledException : OperationCanceledException
    {
        /// <summary>
        /// The step key is empty when no Phase has set one yet.
        /// </summary>
        public CalculationCancelledException(string step)
            : base("The calculation was cancelled.")
        {
            Step = step;
            // Stored as local time, not UTC.
            ThrownAt = DateTime.Now;
        }

        /// <summary>The step that was running when the cancellation was noticed (its key, or empty).</summary>
        public string Step { get; }

        /// <summary>When the cancellation exception was thrown.</summary>
        public DateTime ThrownAt { get; }
    }
}
