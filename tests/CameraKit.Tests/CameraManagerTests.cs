using System.Collections.Generic;
using System.Linq;
using com.dormetro.Presenter.CameraKit;
using com.dormetro.Presenter.ToolKit;
using Xunit;

namespace CameraKit.Tests
{
    public class CameraManagerTests
    {
        [Fact]
        public void StartMonitorListsEachKnownCameraUnderItsModelAndPostsDeviceAttached()
        {
            List<object> attached = Rig.Attached;
            List<Camera> cameras = CameraManager.sharedManager.cameras;

            Assert.Equal(new[] { "P2V #1", "P2V #2", "Ziggi #1", "Ziggi HD #1", "Ziggi HD #2", "VZ-1 #1" }, cameras.Select(c => c.CameraInstanceName));
            Assert.Equal(new[] { typeof(P2V), typeof(P2V_R), typeof(Ziggi), typeof(ZiggiHD), typeof(ZiggiHD_2), typeof(VZ_1) }, cameras.Select(c => c.GetType()));
            Assert.Equal(cameras.Cast<object>(), attached);
            cameras.Clear();
            Assert.Equal(6, CameraManager.sharedManager.cameras.Count);
        }

        [Fact]
        public void ObserversOfANameAreCalledByEveryPostUntilRemoved()
        {
            List<string> calls = new List<string>();
            NotificationCenter.NotificationHandler first = (name, sender, userInfo) => calls.Add("first " + userInfo);
            NotificationCenter.NotificationHandler second = (name, sender, userInfo) => calls.Add("second " + userInfo);
            NotificationCenter.defaultCenter.addNotificationObserver("TestNote", first);
            NotificationCenter.defaultCenter.addNotificationObserver("TestNote", second);

            NotificationCenter.defaultCenter.postNotification("TestNote", this, 1);
            NotificationCenter.defaultCenter.postNotification("OtherNote", this, 2);
            NotificationCenter.defaultCenter.removeNotificationObserver("TestNote", first);
            NotificationCenter.defaultCenter.postNotification("TestNote", this, 3);
            NotificationCenter.defaultCenter.removeNotificationObserver("TestNote", second);
            NotificationCenter.defaultCenter.postNotification("TestNote", this, 4);

            Assert.Equal(new[] { "first 1", "second 1", "second 3" }, calls);
        }
    }
}
