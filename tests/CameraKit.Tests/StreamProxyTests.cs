/*
 * Checks StreamProxy's observer handling on the virtual "Ziggi HD #2" camera set to its single
 * 320x240 mode. Observer counts each frame it receives and stores its size, and WaitForMore polls
 * for up to five seconds. The test adds one observer, starts the stream, adds a second one
 * mid-stream, removes the first and stops. It then asserts that no frame arrived after removal or
 * stop and that every frame was 320*240*4 bytes. Finally it restarts the stream to show that the
 * remaining observer receives frames again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using com.dormetro.Presenter.CameraKit;
using DirectShowLib;
using Xunit;

namespace CameraKit.Tests
{
    public class StreamProxyTests
    {
        private class Observer
        {
            public readonly List<int> Sizes = new List<int>();
            public readonly StreamProxy.StreamObserverEX Callback;

            public Observer(Camera camera)
            {
                Callback = (sender, bitmap, size, sample) =>
                {
                    lock (Sizes)
                        Sizes.Add(sender == camera && bitmap != IntPtr.Zero ? size : -1);
                };
            }

            public int Count
            {
                get
                {
                    lock (Sizes)
                        return Sizes.Count;
                }
            }

            public void WaitForMore(int count)
            {
                DateTime deadline = DateTime.Now.AddSeconds(5);
                // Polls every 20 ms until Count exceeds count or five seconds pass; WaitForMore(0)
                // therefore waits for the first frame.
                while (Count <= count && DateTime.Now < deadline)
                    Thread.Sleep(20);
                Assert.True(Count > count, "no frame arrived");
            }
        }

        [Fact]
        public void ObserversGetFramesOfTheChosenFormatBetweenStartAndStop()
        {
            Camera camera = Rig.Camera("Ziggi HD #2");
            camera.setFormat(camera.supportedFormats().Single(f => f.width == 320));
            Observer first = new Observer(camera), second = new Observer(camera);
            StreamProxy proxy = StreamProxy.sharedProxy;

            proxy.addStreamObserverEX(camera, first.Callback);
            proxy.startStreamObserver(camera);
            first.WaitForMore(0);
            proxy.addStreamObserverEX(camera, second.Callback);
            second.WaitForMore(0);
            proxy.removeStreamObserverEX(camera, first.Callback);
            int removedAt = first.Count;
            // Count must exceed its current value plus one, so this waits for two more frames to
            // reach the remaining observer.
            second.WaitForMore(second.Count + 1);
            proxy.stopStreamObserver(camera);
            int stoppedAt = second.Count;
            // Gives any late frame 300 ms to arrive before the counts are compared.
            Thread.Sleep(300);

            Assert.Equal(removedAt, first.Count);
            Assert.Equal(stoppedAt, second.Count);
            // At 4 bytes per pixel a 320x240 frame is 320 * 240 * 4 = 307200 bytes.
            Assert.All(first.Sizes.Concat(second.Sizes), size => Assert.Equal(320 * 240 * 4, size));

            proxy.startStreamObserver(camera);
            // second is still registered after the stop, so a frame after stoppedAt shows that the
            // restart delivered again.
            second.WaitForMore(stoppedAt);
            proxy.stopStreamObserver(camera);
            proxy.removeStreamObserverEX(camera, second.Callback);
        }
    }
}
