// Stand-in for DirectShow's filter graph (part of the DirectShowLib stand-in): a graph opens a
// virtual device by its moniker, connects its capture pin to a sample grabber that takes RGB32,
// and while it runs the device delivers frames on its own thread at its current mode's size and
// rate, each a picture computed from the frame's number.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib
{
    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter filter, string name);
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
        /// <summary>
        /// Takes the virtual device where DirectShowLib takes an IMoniker.
        /// </summary>
        int AddSourceFilterForMoniker(VirtualCaptureDevice moniker, object bindContext, string filterName, out IBaseFilter filter);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder graph);
        int RenderStream(Guid category, Guid mediaType, object source, IBaseFilter compressor, IBaseFilter renderer);
    }

    public interface IMediaSample
    {
        int GetPointer(out IntPtr buffer);
        int GetActualDataLength();
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample sample);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType mediaType);
        int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
        int GetConnectedMediaType(AMMediaType mediaType);
    }

    public class FilterGraph : IFilterGraph2, IMediaControl
    {
        private readonly List<IBaseFilter> m_Filters = new List<IBaseFilter>();
        private readonly List<FrameStream> m_Streams = new List<FrameStream>();

        public int AddSourceFilterForMoniker(VirtualCaptureDevice moniker, object bindContext, string filterName, out IBaseFilter filter)
        {
            filter = null;
            if (moniker == null || !moniker.IsPlugged)
                return DsError.E_DEVICE_NOT_CONNECTED;
            filter = new CaptureFilter(moniker);
            return AddFilter(filter, filterName);
        }

        public int AddFilter(IBaseFilter filter, string name)
        {
            lock (m_Filters)
                m_Filters.Add(filter);
            return 0;
        }

        internal bool Contains(IBaseFilter filter)
        {
            lock (m_Filters)
                return m_Filters.Contains(filter);
        }

        internal void Connect(CaptureFilter source, SampleGrabber grabber)
        {
            lock (source.Device.Sync)
                grabber.Connected = source.Device.CurrentMode;
            lock (m_Streams)
                m_Streams.Add(new FrameStream(source.Device, grabber));
        }

        public int Run()
        {
            lock (m_Streams)
                m_Streams.ForEach(s => s.Start());
            return 0;
        }

        public int Stop()
        {
            lock (m_Streams)
                m_Streams.ForEach(s => s.Stop());
            return 0;
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private FilterGraph m_Graph;

        public int SetFiltergraph(IGraphBuilder graph)
        {
            m_Graph = graph as FilterGraph;
            return m_Graph == null ? DsError.E_INVALIDARG : 0;
        }

        /// <summary>
        /// Connects the source's capture pin to the grabber given as the intermediate filter; the
        /// grabber ends the stream, whatever renderer is named.
        /// </summary>
        public int RenderStream(Guid category, Guid mediaType, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            // DirectShow adds a default renderer when renderer is null and inserts any filters a
            // connection needs. Here nothing is added: the grabber must already accept RGB32, or
            // the call fails.
            CaptureFilter capture = source as CaptureFilter;
            SampleGrabber grabber = compressor as SampleGrabber;
            if (m_Graph == null || capture == null || grabber == null || category != PinCategory.Capture || mediaType != MediaType.Video
                || !m_Graph.Contains(capture) || !m_Graph.Contains(grabber) || !grabber.Accepts(MediaSubType.RGB32))
                return DsError.E_INVALIDARG;
            m_Graph.Connect(capture, grabber);
            return 0;
        }
    }

    public class SampleGrabber : ISampleGrabber, IBaseFilter
    {
        private AMMediaType m_Wanted;
        private ISampleGrabberCB m_Callback;
        internal VideoMode Connected;

        public int SetMediaType(AMMediaType mediaType)
        {
            // Keeps the caller's object rather than a copy, as DirectShow would make, so Accepts
            // reads its subtype as it stands when RenderStream is called.
            m_Wanted = mediaType;
            return 0;
        }

        public int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback)
        {
            // Only SampleCB (0) is supported here; DirectShow also takes 1 for BufferCB.
            if (whichMethodToCallback != 0)
                return DsError.E_INVALIDARG;
            m_Callback = callback;
            return 0;
        }

        public int GetConnectedMediaType(AMMediaType mediaType)
        {
            AMMediaType connected = Connected.ToMediaType();
            VideoInfoHeader header = (VideoInfoHeader)Marshal.PtrToStructure(connected.formatPtr, typeof(VideoInfoHeader));
            header.BmiHeader.BitCount = 32;
            Marshal.StructureToPtr(header, connected.formatPtr, false);
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB32;
            mediaType.formatType = connected.formatType;
            mediaType.formatSize = connected.formatSize;
            mediaType.formatPtr = connected.formatPtr;
            return 0;
        }

        internal bool Accepts(Guid subType)
        {
            return m_Wanted == null || m_Wanted.subType == Guid.Empty || m_Wanted.subType == subType;
        }

        internal void Deliver(double time, IMediaSample sample)
        {
            ISampleGrabberCB callback = m_Callback;
            if (callback != null)
                callback.SampleCB(time, sample);
        }
    }

    /// <summary>
    /// One RGB32 frame in unmanaged memory, valid during the callback.
    /// </summary>
    internal class MediaSample : IMediaSample
    {
        private readonly IntPtr m_Buffer;
        private readonly int m_Length;

        public MediaSample(IntPtr buffer, int length)
        {
            m_Buffer = buffer;
            m_Length = length;
        }

        public int GetPointer(out IntPtr buffer)
        {
            buffer = m_Buffer;
            return 0;
        }

        public int GetActualDataLength()
        {
            return m_Length;
        }
    }

    /// <summary>
    /// The streaming thread of a running graph: frames of the device's current mode to the grabber.
    /// </summary>
    internal class FrameStream
    {
        private readonly VirtualCaptureDevice m_Device;
        private readonly SampleGrabber m_Grabber;
        private Thread m_Thread;
        private volatile bool m_Running;

        public FrameStream(VirtualCaptureDevice device, SampleGrabber grabber)
        {
            m_Device = device;
            m_Grabber = grabber;
        }

        public void Start()
        {
            if (m_Thread != null)
                return;
            m_Running = true;
            m_Thread = new Thread(Stream) { IsBackground = true, Name = "Capture " + m_Device.Name };
            m_Thread.Start();
        }

        public void Stop()
        {
            m_Running = false;
            if (m_Thread != null && m_Thread != Thread.CurrentThread)
                m_Thread.Join();
            m_Thread = null;
        }

        private void Stream()
        {
            VideoMode mode = m_Grabber.Connected;
            int length = mode.Width * mode.Height * 4;
            byte[] picture = new byte[length];
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                for (int frame = 0; m_Running && m_Device.IsPlugged; frame++)
                {
                    for (int i = 0; i < length; i += 4)
                    {
                        int pixel = i / 4;
                        picture[i] = (byte)(pixel % mode.Width + frame);
                        picture[i + 1] = (byte)(pixel / mode.Width + frame);
                        picture[i + 2] = (byte)(frame * 8);
                        picture[i + 3] = 0xFF;
                    }
                    Marshal.Copy(picture, 0, buffer, length);
                    m_Grabber.Deliver((double)frame / mode.Fps, new MediaSample(buffer, length));
                    Thread.Sleep(1000 / mode.Fps);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
