// Stand-in for GenLib.Camera, the device's camera: its roll holds the photos, and Add stands for taking a picture.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GenLib.Camera
{
    public class Camera
    {
        public readonly CameraRoll CameraRoll = new CameraRoll();
    }

    public class CameraRoll
    {
        public readonly List<Photo> Photos = new List<Photo>();

        public event EventHandler<PhotoEventArgs> PhotoAdded;

        public void Add(Photo photo)
        {
            Photos.Add(photo);
            var handler = PhotoAdded;
            if (handler != null)
                handler(this, new PhotoEventArgs(photo));
        }
    }

    public class Photo
    {
        public readonly Image Image;
        public readonly DateTime Time;

        public Photo(Image image, DateTime time)
        {
            Image = image;
            Time = time;
        }
    }

    public class PhotoEventArgs : EventArgs
    {
        public readonly Photo Photo;

        public PhotoEventArgs(Photo photo)
        {
            Photo = photo;
        }
    }
}
