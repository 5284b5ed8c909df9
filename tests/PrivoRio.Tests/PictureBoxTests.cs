/*
 * Checks the mouse behaviour of MyCustomPictureBox on a 600 by 800 image whose movable box starts
 * at (20,20,150,80). A press inside the box moves it, and a press on a corner or edge handle
 * resizes it. The box is held inside _fixedRectange, and a resize that leaves a side of 20 or less
 * is undone. SetLocation places the box in a corner, and ShowRecComment swaps it with a second
 * box. A nested subclass reaches the protected paint and mouse handlers, so each test replays a
 * press, some moves and a release, then reads GetCurrentRec after a paint.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PrivoRio.Tests
{
    public class PictureBoxTests
    {
        /// <summary>
        /// Subclass through which the tests call the protected OnPaint and OnMouse handlers
        /// directly, with no window shown.
        /// </summary>
        private class Box : MyCustomPictureBox
        {
            public Box()
            {
                Image = new Bitmap(600, 800);
                _fixedRectange = new Rectangle(0, 0, 600, 800);
                // Puts the control on a form before the first paint, as it would be when shown.
                new Form().Controls.Add(this);
                Paint();
            }

            /// <summary>
            /// Paints into a throwaway bitmap of the image's size; the tests read the control's own
            /// state, not these pixels.
            /// </summary>
            public void Paint()
            {
                using (var bmp = new Bitmap(600, 800))
                using (var g = Graphics.FromImage(bmp))
                {
                    OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, 600, 800)));
                }
            }

            /// <summary>
            /// Replays one left-button gesture: a press at from, a move to each point of path, and
            /// a release at the last point. The first test expects each move to be measured from
            /// the press, not from the previous move. path must not be empty, or the release reads
            /// index -1 and throws.
            /// </summary>
            public void Drag(Point from, params Point[] path)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
                foreach (var p in path)
                {
                    OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, p.X, p.Y, 0));
                }
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, path[path.Length - 1].X, path[path.Length - 1].Y, 0));
                Paint();
            }
        }

        [Fact]
        public void DragInsideMovesByWholeOffsetSincePress()
        {
            var box = new Box();
            // The last offset from the press is (30,-5), so the box ends at (20+30, 20-5) =
            // (50,15); adding each offset from the press in turn would give (60,20) instead.
            box.Drag(new Point(50, 50), new Point(60, 55), new Point(80, 45));
            Assert.Equal(new Rectangle(50, 15, 150, 80), box.GetCurrentRec());

            // a press outside the box and its handles moves nothing
            box.Drag(new Point(400, 500), new Point(450, 550));
            Assert.Equal(new Rectangle(50, 15, 150, 80), box.GetCurrentRec());
        }

        [Fact]
        public void DragOnHandleResizesFromOppositeEdge()
        {
            var box = new Box();
            // (170,100) is the bottom-right corner of (20,20,150,80); moving it to (200,130) keeps
            // the top-left corner and gives width 180 and height 110.
            box.Drag(new Point(170, 100), new Point(200, 130));
            Assert.Equal(new Rectangle(20, 20, 180, 110), box.GetCurrentRec());

            // The top-left handle moves to (10,5) while the right and bottom edges stay at 200 and
            // 130, so the width becomes 190 and the height 125.
            box.Drag(new Point(20, 20), new Point(10, 5));
            Assert.Equal(new Rectangle(10, 5, 190, 125), box.GetCurrentRec());

            // (105,130) is the middle of the bottom edge, at 10+190/2; dragging it changes only
            // the height, to 100-5 = 95.
            box.Drag(new Point(105, 130), new Point(105, 100));
            Assert.Equal(new Rectangle(10, 5, 190, 95), box.GetCurrentRec());
        }

        [Fact]
        public void BoxIsKeptInsideFixedRectangle()
        {
            var box = new Box();
            // An offset of (650,850) would put the box at (670,870); it is clamped to 600-150 =
            // 450 and 800-80 = 720.
            box.Drag(new Point(50, 50), new Point(700, 900));
            Assert.Equal(new Rectangle(450, 720, 150, 80), box.GetCurrentRec());

            // (500,750) lies inside the moved box; an offset of (-600,-850) is clamped at 0 on
            // both axes.
            box.Drag(new Point(500, 750), new Point(-100, -100));
            Assert.Equal(new Rectangle(0, 0, 150, 80), box.GetCurrentRec());
        }

        [Fact]
        public void SideOfTwentyOrLessRestoresBoxFromBeforeTheMove()
        {
            var box = new Box();
            // Dragging the corner to (40,60) leaves a width of 20, so the box from before this
            // drag comes back.
            box.Drag(new Point(170, 100), new Point(40, 60));
            Assert.Equal(new Rectangle(20, 20, 150, 80), box.GetCurrentRec());

            // At (0,0) the dragged corner passes the opposite one, and the same restore applies.
            box.Drag(new Point(170, 100), new Point(0, 0));
            Assert.Equal(new Rectangle(20, 20, 150, 80), box.GetCurrentRec());
        }

        [Fact]
        public void SetLocationPutsBoxInEachCorner()
        {
            var box = new Box();
            // Each corner position is flush with _fixedRectange: the right and bottom positions
            // are 600-150 and 800-80.
            box.SetLocation(SIG_LOCATION.TopLeft);
            Assert.Equal(new Rectangle(0, 0, 150, 80), box.GetCurrentRec());
            box.SetLocation(SIG_LOCATION.TopRight);
            Assert.Equal(new Rectangle(450, 0, 150, 80), box.GetCurrentRec());
            box.SetLocation(SIG_LOCATION.BottomLeft);
            Assert.Equal(new Rectangle(0, 720, 150, 80), box.GetCurrentRec());
            box.SetLocation(SIG_LOCATION.BottomRight);
            Assert.Equal(new Rectangle(450, 720, 150, 80), box.GetCurrentRec());
        }

        [Fact]
        public void ShowRecCommentSwapsSignatureAndCommentBoxes()
        {
            var box = new Box();
            // After an offset of (30,10) the signature box is at (50,30,150,80).
            box.Drag(new Point(50, 50), new Point(80, 60));
            var signature = box.GetCurrentRec();

            box.ShowRecComment(true);
            Assert.Equal(new Rectangle(102, 118, 200, 70), box.GetCurrentRec());
            // The box is painted before the drag, as after any other change; (150,150) falls
            // inside the comment box, which moves by (10,20).
            box.Paint();
            box.Drag(new Point(150, 150), new Point(160, 170));
            var comment = box.GetCurrentRec();
            Assert.Equal(new Rectangle(112, 138, 200, 70), comment);

            // Turning the comment box off brings back the signature box unchanged and keeps the
            // moved comment box, which returns when it is turned on again.
            box.ShowRecComment(false);
            Assert.Equal(signature, box.GetCurrentRec());
            Assert.Equal(comment, box.GetCurrentRecComment());

            box.ShowRecComment(true);
            Assert.Equal(comment, box.GetCurrentRec());
        }
    }
}
