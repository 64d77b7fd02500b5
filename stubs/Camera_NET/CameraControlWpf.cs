// Stand-in for Camera_NET's WPF control: it hands on its CameraControl and shows a blank area,
// as the video picture is a renderer and is not rebuilt.
using System.Windows.Controls;

namespace Camera_NET.Public
{
    public class CameraControlWpf : UserControl
    {
        public Camera_NET.CameraControl CameraControl { get; } = new Camera_NET.CameraControl();
    }
}
