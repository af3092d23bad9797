/*
 * Keeps a process-wide set of long values that ChessBoard.CheckActivation records for unexpired
 * feature-support activations. All access goes through one static lock object. AddCapturedPiece
 * and ClearBox change the shared Hashtable while holding that lock. CapturedPieces clones the
 * table under the lock and returns the keys of the copy. The small static helpers each wrap one
 * Hashtable or Monitor call used by those methods.
 */
using System;
using System.Collections;
using System.Threading;

namespace Ixdalin.Licensing.Server
{
    internal sealed class CapturedChessmenBox
    {
        /// <summary>
        /// Used as a set: each key is stored with itself as its value, so only the keys carry
        /// meaning.
        /// </summary>
        private static Hashtable capturedPieces;
        /// <summary>
        /// Private lock object that every member touching capturedPieces holds first.
        /// </summary>
        private static Object syncRoot;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public CapturedChessmenBox()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static CapturedChessmenBox()
        {
            // Runs once before the class is first used, so every caller shares the same table and
            // lock.
            capturedPieces = new Hashtable();
            syncRoot = new Object();
        }

        internal static ICollection CapturedPieces
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                Hashtable copy = null;
                Object obj = syncRoot;
                bool flag = false;

                try
                {
                    Monitor.Enter(obj, ref flag);
                    // Cloning under the lock gives a snapshot, and its keys are read after the
                    // lock is released; a later add or ClearBox does not change the collection the
                    // caller holds.
                    copy = (Hashtable)CloneTable(capturedPieces);
                }
                finally
                {
                    // flag becomes true only if Monitor.Enter actually took the lock, so Exit is
                    // never called for a lock this thread does not hold.
                    if (flag)
                    {
                        ExitLock(obj);
                    }
                }

                return (ICollection)GetKeys(copy);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddCapturedPiece(long piece)
        {
            Object obj = syncRoot;
            bool flag = false;

            try
            {
                Monitor.Enter(obj, ref flag);
                // The indexer overwrites an existing entry, so adding the same value twice leaves
                // one entry and does not throw.
                SetPiece(capturedPieces, piece, piece);
            }
            finally
            {
                if (flag)
                {
                    ExitLock(obj);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ClearBox()
        {
            Object obj = syncRoot;
            bool flag = false;

            try
            {
                Monitor.Enter(obj, ref flag);
                // Empties the shared table in place; snapshots already returned by CapturedPieces
                // keep their keys.
                ClearTable(capturedPieces);
            }
            finally
            {
                if (flag)
                {
                    ExitLock(obj);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetPiece(object table, object key, object value) => ((Hashtable)table)[key] = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ExitLock(object lockObject) => Monitor.Exit(lockObject);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ClearTable(object table) => ((Hashtable)table).Clear();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object CloneTable(object table) => ((Hashtable)table).Clone();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetKeys(object table) => ((Hashtable)table).Keys;
    }
}
