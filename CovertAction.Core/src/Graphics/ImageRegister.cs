using System;
using System.Collections.Generic;
using System.Linq;

namespace CovertAction.Core.Graphics;

/// <summary>
/// Mirrors <c>cImageRegister</c> from BUG.CPP.
/// </summary>
public sealed class ImageRegister
{
    private readonly Dictionary<int, Image> _images = new();

    /// <summary>
    /// Image registers are re-used, and never removed from the register,
    /// once a register is allocated. If no image has been set yet, for a
    /// register, a zero-sized image is returned.
    /// </summary>
    public Image For(int name)
    {
        // Names wrap to 16 bits, so 65536 and 0 reach the same register, and 65537 reads register
        // 1.
        name = (ushort)name;

        // Register zero always yields null here, even if Set stored something at zero.
        if (name == 0)
        {
            return null;
        }

        if (!_images.TryGetValue(name, out Image i))
        {
            // The empty image is stored, so later calls return this same instance until Set
            // replaces it.
            _images[name] = i = new Image(0, 0, []);
        }

        return i;
    }

    /// <summary>
    /// Overwrites the image at a certain register, with another image.
    /// </summary>
    public void Set(int name, Image image) => _images[(ushort)name] = image;

    /// <summary>
    /// Retrieves the register for a certain image. If it's not assigned
    /// yet, a new one is allocated.
    /// </summary>
    public int NameOf(Image image)
    {
        if (image == null)
        {
            return 0;
        }

        foreach ((int name, Image candidate) in _images)
        {
            if (candidate == image)
            {
                return name;
            }
        }

        // Starts at one. Zero means unassigned.
        int key = Enumerable.Range(1, ushort.MaxValue).First(name => !_images.ContainsKey(name));
        // First throws once every name from 1 to 65535 is taken.
        _images[key] = image;
        return key;
    }
}
