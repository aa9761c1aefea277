/*
 * Keeps the outcome of the latest product synchronization as an immutable snapshot in Latest. On
 * each thread, Begin and Complete bracket a run and may nest: only the outermost pair counts, and
 * errors and statuses reported inside it are held in thread-static fields. They are published once
 * when the outermost Complete runs. Record outside any bracket publishes at once, under a lock,
 * with each new snapshot built from the previous one.
 */
using System;
using System.Threading;

namespace Mivanix.EslControl
{
    public sealed class ProductSyncResult
    {
        private static readonly object Gate = new();
        private static ProductSyncResult _latest;

        [ThreadStatic]
        private static int _depth;

        [ThreadStatic]
        private static string _error;

        [ThreadStatic]
        private static ProductSyncStatus _status;

        internal static bool HasErrors => _depth > 0 && _error is not null;

        /// <summary>
        /// Only the outermost Begin clears the error and resets the status to Succeeded.
        /// </summary>
        internal static void Begin()
        {
            if (_depth++ == 0)
            {
                _error = null;
                _status = ProductSyncStatus.Succeeded;
            }
        }

        /// <summary>
        /// Keeps only the first error of a run; a blank message is replaced by a generic text, and
        /// outside a bracket nothing is recorded.
        /// </summary>
        internal static void RecordError(string message)
        {
            if (_depth > 0 && _error is null)
                _error = string.IsNullOrWhiteSpace(message) ? "Product synchronization failed." : message;
        }

        /// <summary>
        /// A Complete with no matching Begin is ignored, and inner levels only decrement; the
        /// outermost publishes Failed when an error was recorded, otherwise the last status.
        /// </summary>
        internal static void Complete()
        {
            if (_depth == 0 || --_depth != 0)
                return;
            string error = _error;
            _error = null;
            Record(error is not null ? ProductSyncStatus.Failed : _status, error);
        }

        public static ProductSyncResult Latest => Volatile.Read(ref _latest);

        public DateTimeOffset CompletedAtUtc { get; }
        public ProductSyncStatus Status { get; }
        public bool Succeeded => Status != ProductSyncStatus.Failed;
        public string ErrorMessage { get; }
        public DateTimeOffset? LastSuccessfulAtUtc { get; }
        public DateTimeOffset? LastImportedAtUtc { get; }

        private ProductSyncResult(ProductSyncStatus status, string errorMessage, ProductSyncResult previous)
        {
            CompletedAtUtc = DateTimeOffset.UtcNow;
            Status = status;
            ErrorMessage = status == ProductSyncStatus.Failed ? errorMessage : null;
            // Any status other than Failed counts as success, but LastImportedAtUtc moves only on
            // Succeeded; otherwise both keep the previous snapshot's values.
            LastSuccessfulAtUtc = Succeeded ? CompletedAtUtc : previous?.LastSuccessfulAtUtc;
            LastImportedAtUtc = status == ProductSyncStatus.Succeeded ? CompletedAtUtc : previous?.LastImportedAtUtc;
        }

        internal static void Record(ProductSyncStatus status, string errorMessage = null)
        {
            // Inside a bracket the outcome is only noted for the outermost Complete to publish: a
            // failure becomes the run's error, any other status replaces the pending one.
            if (_depth > 0)
            {
                if (status == ProductSyncStatus.Failed)
                    RecordError(errorMessage);
                else
                    _status = status;
                return;
            }

            lock (Gate)
            {
                Volatile.Write(ref _latest, new ProductSyncResult(status, errorMessage, _latest));
                // Any outcome other than a failure clears the outstanding-sync flag.
                if (status != ProductSyncStatus.Failed)
                    ProductTableHelper.ProductSyncOutstanding = false;
            }
        }
    }
}
