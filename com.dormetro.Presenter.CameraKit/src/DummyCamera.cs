/*
 * Provides a fixed camera: its model, short model and instance name all return the constant "Dummy
 * Camera". It adds the Resolution capability to the base set and reports two hard-coded formats.
 * Every setting call falls back to the inherited Unsupported answer.
 */
using System;
using System.Collections.Generic;
using System.Management;
using DirectShowLib;

namespace com.dormetro.Presenter.CameraKit
{
    class DummyCamera : Camera
    {
        public override string model
        {
            get { return "Dummy Camera"; }
        }
        public override string shortModel
        {
            get { return "Dummy Camera"; }
        }

        public override string CameraInstanceName
        {
            get
            {
                return "Dummy Camera";
            }
        }
        
        public DummyCamera()
            : base()
        {
            m_Capability[Capability.Resolution] = true;
        }

        /// <summary>
        /// Builds a new list on each call: 800 x 600 at 15 fps and 1024 x 768 at 30 fps.
        /// </summary>
        public override List<VideoResolutionFormat> supportedFormats()
        {
            List<VideoResolutionFormat> list = new List<VideoResolutionFormat>();
            VideoResolutionFormat format;
            format.width = 800;
            format.height = 600;
            format.fps = 15;
            format.mediaType = new Guid();
            list.Add(format);

            VideoResolutionFormat format2;
            format2.width = 1024;
            format2.height = 768;
            format2.fps = 30;
            format2.mediaType = new Guid();
            list.Add(format2);

            return list;
        }

    }
}
