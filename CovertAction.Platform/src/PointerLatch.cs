/*
 * Keeps a pointer position clamped to 320x200 and, for buttons 0 and 1, counts of presses and
 * releases with the position of the last one. The host feeds MoveTo, Press and Release. The game
 * reads State and calls TakePresses or TakeReleases. Each take returns its counter and resets it
 * to zero. Position and latches start at the centre, (160, 100).
 */
using System;

namespace CovertAction.Platform
{
    /// <summary>
    /// The driver's 320x200 pointer with its press and release latches for two
    /// buttons and the destructively consumed counters a reader takes.
    /// </summary>
    public sealed class PointerLatch : IPointer
    {
        private const int Width = 320;
        private const int Height = 200;

        private int _buttons;
        private bool _inside;

        public PointerState State => new(_x, _y, _inside, _buttons);

        public void MoveTo(int x, int y, bool inside = true)
        {
            _inside = inside;
            // Outside the scene the last inside position is kept, so later presses record where
            // the pointer was last seen.
            if (inside)
            {
                _x = Math.Clamp(x, 0, Width - 1);
                _y = Math.Clamp(y, 0, Height - 1);
            }
        }

        public void Press(int button)
        {
            _buttons |= 1 << button;
            _presses[button] = _presses[button] with
            {
                Count = _presses[button].Count + 1,
                X = _x,
                Y = _y,
            };
        }

        public void Release(int button)
        {
            _buttons &= ~(1 << button);
            _releases[button] = _releases[button] with
            {
                Count = _releases[button].Count + 1,
                X = _x,
                Y = _y,
            };
        }

        public PointerPresses TakePresses(int button) => Take(_presses, button);

        public PointerPresses TakeReleases(int button) => Take(_releases, button);

        private PointerPresses Take(PointerPresses[] latch, int button)
        {
            // Any other button gets a zero count at the current position and clears nothing.
            if (button is < 0 or > 1)
            {
                return new PointerPresses(0, _x, _y);
            }

            var taken = latch[button];
            // Only Count is reset. After two presses at (10, 20), the first take returns 2 at (10,
            // 20) and the next returns 0 at (10, 20).
            latch[button] = latch[button] with { Count = 0 };
            return taken;
        }

        private readonly PointerPresses[] _presses =
        {
            new(0, Width / 2, Height / 2),
            new(0, Width / 2, Height / 2),
        };

        private readonly PointerPresses[] _releases =
        {
            new(0, Width / 2, Height / 2),
            new(0, Width / 2, Height / 2),
        };

        private int _x = Width / 2;
        private int _y = Height / 2;
    }
}
