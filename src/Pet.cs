using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SystemsDesktopPets
{
  // One pet's window, art and movement state; Run builds it and steps it.
  internal sealed class Pet
  {
    internal string Name;
    internal Sprite Sprite;
    internal Window Window;
    internal TextBlock Speech;
    internal Border Bubble;
    internal Image Art;
    internal bool Held, Moved, TabGesture;
    internal double GrabX, GrabY, Next, PoseTime, SpeechEnd, StartX, StartY, Elapsed, Duration;
    internal string Pose;
    // No frame has index -1, so the first Paint always loads a picture.
    internal int Frame = -1;
    internal readonly Queue<Hop> Route = new Queue<Hop>();
    internal Hop Target;
    internal Action OnArrival;
  }

  // One leg of a route: where the pet goes and the pose it travels in.
  internal sealed class Hop
  {
    internal readonly double X, Y;
    internal readonly string Pose;
    internal Hop(double x, double y, string pose)
    {
      X = x;
      Y = y;
      Pose = pose;
    }
  }

  // A pet's sheet: 8 rows of poses by 6 columns of frames, each frame cut once and frozen.
  internal sealed class Sprite
  {
    private readonly BitmapSource sheet;
    private readonly BitmapSource[,] frames = new BitmapSource[8, 6];
    internal Sprite(string path)
    {
      var image = new BitmapImage();
      image.BeginInit();
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.UriSource = new Uri(path);
      image.EndInit();
      image.Freeze();
      sheet = image;
    }

    internal BitmapSource Frame(int row, int column)
    {
      if (frames[row, column] == null)
      {
        int width = sheet.PixelWidth / 6, height = sheet.PixelHeight / 8;
        var frame = new CroppedBitmap(sheet, new Int32Rect(column * width, row * height, width, height));
        frame.Freeze();
        frames[row, column] = frame;
      }
      return frames[row, column];
    }
  }
}
