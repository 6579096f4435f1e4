using System;
using System.Reactive.Disposables;

namespace TORVITRO
{
    /// <summary>
    /// 動画音声 共通デコーダ
    /// </summary>
    public abstract class ffDecoder : IDisposable
    {
        /// <summary>
        /// 取得したパケットからフレームを取得を試みます
        /// </summary>
        /// <param name="pPacket"></param>
        /// <returns></returns>
        public abstract bool DecodePacket(IntPtr pPacket);

        /// <summary>
        /// FFFrameへ格納する
        /// </summary>
        /// <param name="frame"></param>
        public abstract void CopyFrame(ffFrame frame);

        /// <summary>
        /// Subclasses register their native resources here so that Dispose releases them all
        /// together.
        /// </summary>
        protected readonly CompositeDisposable Disposables = new CompositeDisposable();

        protected ffDecoder() { }

        /// <summary>
        /// Disposing again is harmless, because CompositeDisposable ignores repeated calls.
        /// </summary>
        public void Dispose()
        {
            this.Disposables.Dispose();
        }
    }
}
