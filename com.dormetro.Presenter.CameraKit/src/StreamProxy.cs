/*
 * Streams frames from UVC cameras to per-camera observers. startStreamObserver builds one
 * CaptureGraph per camera, which sets the capture pin to the camera's current format, connects it
 * to a sample grabber asking for RGB32 and runs it. The grabber's SampleCB then calls deliverFrame
 * on the streaming thread, which passes each frame to a snapshot of that camera's observers.
 * Observers are registered apart from starting and stopping, so they can be added before or after
 * a start. stopStreamObserver takes the graph out of m_Graphs and stops it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using com.dormetro.Presenter.ToolKit;
using DirectShowLib;

namespace com.dormetro.Presenter.CameraKit
{
    /// <summary>
    /// Hands each camera's live frames, as RGB32 of the camera's current format, to the observers
    /// of that camera, from startStreamObserver until stopStreamObserver. Only UVC cameras stream.
    /// </summary>
    public class StreamProxy
    {
        /// <summary>
        /// pBitmap and size are read from mediaSample itself, so the pointer is the sample's own
        /// buffer rather than a copy.
        /// </summary>
        public delegate void StreamObserverEX(Camera camera, IntPtr pBitmap, int size, IMediaSample mediaSample);

        private static readonly StreamProxy m_SharedProxy = new StreamProxy();
        private readonly ObserverTable<Camera, StreamObserverEX> m_Observers = new ObserverTable<Camera, StreamObserverEX>();
        /// <summary>
        /// A camera is streaming exactly while it has an entry here; start and stop lock this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<Camera, CaptureGraph> m_Graphs = new Dictionary<Camera, CaptureGraph>();

        public static StreamProxy sharedProxy
        {
            get { return m_SharedProxy; }
        }

        public void addStreamObserverEX(Camera camera, StreamObserverEX observer)
        {
            m_Observers.add(camera, observer);
        }

        public void removeStreamObserverEX(Camera camera, StreamObserverEX observer)
        {
            m_Observers.remove(camera, observer);
        }

        /// <summary>
        /// Does nothing for a camera that is already streaming or is not a UVC camera.
        /// </summary>
        public void startStreamObserver(Camera camera)
        {
            UVCCamera uvcCamera = camera as UVCCamera;
            lock (m_Graphs)
            {
                // The graph is built inside the lock, so a second start for the same camera waits
                // and then finds the entry. If building throws, nothing is added and the exception
                // reaches the caller.
                if (uvcCamera != null && !m_Graphs.ContainsKey(camera))
                {
                    m_Graphs.Add(camera, new CaptureGraph(this, uvcCamera));
                }
            }
        }

        public void stopStreamObserver(Camera camera)
        {
            CaptureGraph graph;
            lock (m_Graphs)
            {
                if (!m_Graphs.TryGetValue(camera, out graph))
                {
                    return;
                }
                // The entry is removed under the lock but the graph is stopped outside it, so
                // other cameras' start and stop calls don't wait on this graph stopping. A camera
                // with no graph returns at once.
                m_Graphs.Remove(camera);
            }
            graph.Stop();
        }

        private void deliverFrame(Camera camera, IMediaSample sample)
        {
            IntPtr buffer;
            sample.GetPointer(out buffer);
            // RGB32 takes 4 bytes a pixel, so a 640×480 frame gives 640*480*4 = 1,228,800.
            int size = sample.GetActualDataLength();
            foreach (StreamObserverEX observer in m_Observers.observersOf(camera))
            {
                observer(camera, buffer, size, sample);
            }
        }

        /// <summary>
        /// A running capture graph: the camera's capture pin in its current format, then a sample
        /// grabber that turns frames into RGB32 and calls back for each one.
        /// </summary>
        private class CaptureGraph : ISampleGrabberCB
        {
            private readonly StreamProxy m_Proxy;
            private readonly Camera m_Camera;
            private IFilterGraph2 m_Graph;
            private IMediaControl m_Control;

            public CaptureGraph(StreamProxy proxy, UVCCamera camera)
            {
                m_Proxy = proxy;
                m_Camera = camera;
                m_Graph = new FilterGraph() as IFilterGraph2;
                IBaseFilter capFilter;
                DsError.ThrowExceptionForHR(m_Graph.AddSourceFilterForMoniker(camera.mdevice.Mon, null, camera.mdevice.Name, out capFilter));

                VideoResolutionFormat format;
                camera.getFormat(out format);
                int stride;
                camera.SetConfigParms(DsFindPin.ByCategory(capFilter, PinCategory.Capture, 0), format, out stride);

                ISampleGrabber grabber = new SampleGrabber() as ISampleGrabber;
                AMMediaType media = new AMMediaType();
                media.majorType = MediaType.Video;
                media.subType = MediaSubType.RGB32;
                media.formatType = FormatType.VideoInfo;
                DsError.ThrowExceptionForHR(grabber.SetMediaType(media));
                DsUtils.FreeAMMediaType(media);
                // 0 selects SampleCB, which gets the whole IMediaSample; 1 would select BufferCB.
                DsError.ThrowExceptionForHR(grabber.SetCallback(this, 0));
                DsError.ThrowExceptionForHR(m_Graph.AddFilter((IBaseFilter)grabber, "Sample Grabber"));

                ICaptureGraphBuilder2 builder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;
                DsError.ThrowExceptionForHR(builder.SetFiltergraph(m_Graph));
                DsError.ThrowExceptionForHR(builder.RenderStream(PinCategory.Capture, MediaType.Video, capFilter, (IBaseFilter)grabber, null));
                m_Control = m_Graph as IMediaControl;
                // Frames can reach SampleCB from here on, before startStreamObserver has stored
                // this graph; deliverFrame does not read m_Graphs, so those frames are still
                // delivered.
                DsError.ThrowExceptionForHR(m_Control.Run());
            }

            public int SampleCB(double sampleTime, IMediaSample sample)
            {
                m_Proxy.deliverFrame(m_Camera, sample);
                return 0;
            }

            public void Stop()
            {
                // The graph is stopped before it is released, so streaming has ended when it goes.
                // IsComObject skips ReleaseComObject for an object that isn't a COM wrapper, which
                // that call would reject with an exception.
                m_Control.Stop();
                if (Marshal.IsComObject(m_Graph))
                {
                    Marshal.ReleaseComObject(m_Graph);
                }
                m_Graph = null;
                m_Control = null;
            }
        }
    }
}
