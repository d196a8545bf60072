/*
 * Hands DLLFunc items from callers to a worker that blocks in WaitNotEmpty and then calls Dequeue.
 * Queue and flag changes happen under lock(this). The queue starts enqueue-locked, so
 * UnlockEnqueue must run before any item is accepted; rejected or dropped items are completed
 * through Error("Cancel") or Error("Skip") so callers learn they will not run. CancelWait wakes
 * the waiter without an item.
 */
using System.Collections.Generic;
using System.Threading;

namespace NorraTia
{
    class DLLFuncConcurrentQueue
    {
        Queue<DLLFunc> _data;
        /// <summary>
        /// Manual-reset, so it stays signalled while items remain and repeated waits return at
        /// once.
        /// </summary>
        ManualResetEvent _notempty;
        ManualResetEvent _cancel;
        /// <summary>
        /// Order matters: WaitAny reports the lowest signalled index, so pending items (index 0)
        /// beat cancellation.
        /// </summary>
        WaitHandle[] _wait;
        bool _isenqueuelocked;

        // キュー空信号で使うイベントオブジェクトを生成する
        public DLLFuncConcurrentQueue()
        {
            _data = new Queue<DLLFunc>();
            _notempty = new ManualResetEvent(false);
            _cancel = new ManualResetEvent(false);
            _wait = new WaitHandle[] { _notempty, _cancel };
            // Locked from the start; Enqueue rejects everything until UnlockEnqueue.
            _isenqueuelocked = true;
        }

        // キューにデータをセットするメソッド
        public void Enqueue(DLLFunc f)
        {
            lock (this)
            {
                if (_isenqueuelocked)
                {
                    // The rejected item never enters the queue.
                    f.Error("Cancel");
                    return;
                }
                _data.Enqueue(f);
                f.Status = DLLFunc.FncStatus.Waiting;
                _notempty.Set(); // キュー空信号をOFFにgoサイインを送る
            }
        }
        // キューからデータを取り出すメソッド
        public DLLFunc Dequeue()
        {
            lock (this)
            {
                // An empty dequeue clears the signal and returns null, so the worker goes back to
                // waiting.
                if (_data.Count == 0)
                {
                    _notempty.Reset();
                    return null;
                }
                DLLFunc f = _data.Dequeue();
                if (_data.Count == 0) // キュー最後のデータを取り出したら...
                {
                    _notempty.Reset(); // キュー空信号を ON に　※WaitOne()で待ってないと意味がない。
                }
                return f;
            }
        }
        public void Clear()
        {
            lock (this)
            {
                while (_data.Count != 0)
                {
                    // Clear drops pending items but leaves the enqueue lock unchanged.
                    _data.Dequeue().Error("Skip");
                }
                _notempty.Reset(); // キュー空信号を ON に　※WaitOne()で待ってないと意味がない。

            }

        }
        /// <summary>
        /// キューが空でない状態になるまで実行を止める
        /// FunctionExcecutor用の特殊な実装( WaitAnyを使っているところ)
        /// </summary>
        /// <returns>True キューが空でなくなった / False キャンセルだよ</returns>
        public bool WaitNotEmpty()
        {
            // True only when the not-empty event, not the cancel event, woke the call.
            return WaitHandle.WaitAny(_wait) == 0;
        }
        public void CancelWait()
        {
            // _cancel stays set until UnlockEnqueue starts the next worker, so until then every
            // WaitNotEmpty returns at once.
            _cancel.Set();
        }
        public void UnlockEnqueue()
        {
            lock (this)
            {
                _isenqueuelocked = false;
                _cancel.Reset();
            }
        }
        public void LockEnqueue()
        {
            lock (this)
            {
                _isenqueuelocked = true;
                // Unlike Clear, pending items get "Cancel" and new ones are refused; _notempty is
                // not reset here, so a worker may still wake and get null from Dequeue.
                foreach (var q in _data)
                {
                    q.Error("Cancel"); // 未処理はエラーにして呼び出し部に終了を知らせる。
                }
                _data.Clear();
            }
        }
    }
}
