/*
 * Lays an editable rectangle over the picture: the user drags it by its body or resizes it by
 * eight handles, and it is kept inside _fixedRectange. OnPaint draws it in one of two modes. In
 * signature mode it shows a red box with a logo and description preview chosen by SigType. In
 * comment mode it shows a blue box holding DocNumber. ShowRecComment switches modes by swapping
 * _currentRectange with a saved rectangle for the other mode. OnPaint rebuilds the handle
 * rectangles that MouseDown and MouseMove hit-test, so handles can be grabbed only after a paint;
 * each setter stores its value and invalidates to trigger that paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRio
{
    class MyCustomPictureBox : PictureBox
    {
        /// <summary>
        /// The value -1 lets comment mode draw the comment box on every page, while the
        /// _isCommentSet branch of OnPaint needs an exact match with CurrentPage.
        /// </summary>
        public int CommentPage { get; set; } = -1;
        /// <summary>
        /// OnPaint overwrites this with CurrentPage whenever the signature preview is drawn in
        /// signature mode.
        /// </summary>
        public int SigPage { get; set; } = 1;
        public int CurrentPage { get; set; } = 1;
        public int DocNumTextSize { get; set; } = 14;
        public Image Logo { get; set; } = null;
        public string Description { get; set; } = "";
        public Rectangle _recCurrentComment;
        /// <summary>
        /// This is where comment mode starts; OnPaint copies the edited rectangle back here while
        /// in comment mode, so re-entering the mode resumes the last position.
        /// </summary>
        public Rectangle _recCommentDefault = new Rectangle(102, 118, 200, 70);
        public Rectangle _recSignature;
        public bool _showRecComment { get; set; } = false;
        /// <summary>
        /// When true, OnPaint also draws _recCurrentComment with the thinner blue pen on
        /// CommentPage, even outside comment mode.
        /// </summary>
        public bool _isCommentSet = false;
        public string DocNumber { get; set; } = "";
        public int SigType { get; set; } = 1;
        public int SigSizeText { get; set; } = 9;
        public bool _showRecSignature { get; set; } = true;
        #region Handles
        /// <summary>
        /// Handle slots run clockwise from the top-left: 0 top-left, 1 top middle, 2 top-right, 3
        /// right middle, 4 bottom-right, 5 bottom middle, 6 bottom-left, 7 left middle;
        /// _indexMouseDown uses 8 for a body drag and -1 for nothing.
        /// </summary>
        private Rectangle[] _rc = new Rectangle[8];
        private Cursor[] _cursor = new Cursor[8];
        private int _indexMouseDown = -1;
        private Point _currentMouseDown = new Point();
        private Size _currentSize = new Size();
        private Point _currentLocation = new Point();
        /// <summary>
        /// The rectangle being edited, whose role (signature or comment) depends on
        /// _showRecComment.
        /// </summary>
        public Rectangle _currentRectange = new Rectangle(20, 20, 150, 80);

        private bool _isMouseDown = false;

        /// <summary>
        /// This is a snapshot taken at the press, and a body drag adds the total mouse offset to
        /// it, so movement is measured from the press point rather than accumulated per event.
        /// </summary>
        public Rectangle _backUpRectange { get; set; }
        /// <summary>
        /// Bounds for clamping, measured from the origin; until set, its size is zero, so every
        /// drag shrinks the box to zero, fails the 20-pixel check and is undone.
        /// </summary>
        public Rectangle _fixedRectange { get; set; }
        public MyCustomPictureBox()
        {
            // AutoSize makes Width and Height follow the image, which SetLocation relies on to
            // reach the corners.
            this.SizeMode = PictureBoxSizeMode.AutoSize;
            // Every mouse move during a drag invalidates, so double buffering keeps repaints from
            // flickering.
            this.DoubleBuffered = true;

            _backUpRectange = new Rectangle(20, 20, 150, 80);
            this.MouseMove += MyPanel_MouseMove;
            this.MouseDown += MyPanel_MouseDown;
            this.MouseUp += MyPanel_MouseUp;
        }

        public void ShowRecSignature(bool cmd)
        {
            _showRecSignature = cmd;
            this.Invalidate(true);
        }

        /// <summary>
        /// Entering comment mode stores the signature box in _recSignature and loads
        /// _recCommentDefault; leaving stores the comment box and restores the signature, so calls
        /// are meant to alternate between true and false.
        /// </summary>
        public void ShowRecComment(bool cmd)
        {
            _showRecComment = cmd;
            if (cmd)
            {
                _recSignature = new Rectangle(_currentRectange.X,
                                            _currentRectange.Y,
                                            _currentRectange.Width,
                                            _currentRectange.Height);
                _currentRectange = _recCommentDefault;
            }
            else
            {
                _recCurrentComment = new Rectangle(_currentRectange.X,
                                            _currentRectange.Y,
                                            _currentRectange.Width,
                                            _currentRectange.Height);
                _currentRectange = _recSignature;
            }
            this.Invalidate(true);
        }

        public void SetDocNumber(string text)
        {
            DocNumber = text;
            this.Invalidate(true);
        }
        public Rectangle GetCurrentRecComment()
        {
            return _recCurrentComment;
        }

        public void SetTextNumberSize(int size)
        {
            DocNumTextSize = size;
            this.Invalidate(true);
        }

        public void SetDescription(string text)
        {
            Description = text;
            this.Invalidate(true);
        }

        public void SetLogo(Image image)
        {
            Logo = image;
            this.Invalidate(true);
        }

        public void SetSigType(int type)
        {
            SigType = type;
            this.Invalidate(true);
        }

        public void SetSigSizeText(int SizeText)
        {
            SigSizeText = SizeText;
            this.Invalidate(true);
        }

        public void SetCurrentRec(Rectangle newRec)
        {
            _currentRectange = newRec;
            this.Invalidate(true);
        }

        public Rectangle GetCurrentRec()
        {
            return _currentRectange;
        }

        /// <summary>
        /// Snaps the box to a corner, keeping its size; for example, with a 600x800 control and a
        /// 150x80 box, BottomRight gives X=450, Y=720.
        /// </summary>
        public void SetLocation(SIG_LOCATION location)
        {
            switch (location)
            {
                case SIG_LOCATION.BottomLeft:
                    _currentRectange.X = 0;
                    _currentRectange.Y = this.Height - _currentRectange.Height;
                    break;
                case SIG_LOCATION.BottomRight:
                    _currentRectange.X = this.Width - _currentRectange.Width;
                    _currentRectange.Y = this.Height - _currentRectange.Height;
                    break;
                case SIG_LOCATION.TopLeft:
                    _currentRectange.X = 0;
                    _currentRectange.Y = 0;
                    break;
                case SIG_LOCATION.TopRight:
                    _currentRectange.X = this.Width - _currentRectange.Width;
                    _currentRectange.Y = 0;
                    break;
            }

            this.Invalidate(true);
        }
        private void MyPanel_MouseUp(object sender, MouseEventArgs e)
        {
            _isMouseDown = false;
        }

        /// <summary>
        /// Records the press point and chooses the drag mode; the _currentSize and _currentLocation
        /// values taken here are not read by the moves below.
        /// </summary>
        private void MyPanel_MouseDown(object sender, MouseEventArgs e)
        {
            _currentMouseDown = e.Location;
            _currentSize = this.Size;
            _currentLocation = this.Location;
            _isMouseDown = true;


            if (CheckPointInRectange(_currentRectange, e.Location))
            {
                this.Cursor = Cursors.SizeAll;
                _indexMouseDown = 8;
                _backUpRectange = _currentRectange;
            }
            else
            {
                this.Cursor = Cursors.Default;
                _indexMouseDown = -1;
            }

            // The handles are checked after the body, so a press on a handle overrides index 8.
            // Handles reach handleHalfSize pixels outside the box, so a press there can still start a
            // resize.
            for (int i = 0; i < _rc.Length; i++)
            {

                if (CheckPointInRectange(_rc[i], e.Location))
                {
                    this.Cursor = _cursor[i];
                    _indexMouseDown = i;
                    return;
                }
            }
        }

        /// <summary>
        /// While the button is up it only updates the cursor, with handles taking priority over the
        /// body; while it is down it reshapes the box according to _indexMouseDown.
        /// </summary>
        private void MyPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (CheckPointInRectange(_currentRectange, e.Location))
                {
                if (!_isMouseDown)
                {
                    this.Cursor = Cursors.SizeAll;
                }
                }
                else
                {
                if (!_isMouseDown)
                {
                    this.Cursor = Cursors.Default;
                }
                }

                for (int i = 0; i < _rc.Length; i++)
                {

                    if (CheckPointInRectange(_rc[i], e.Location))
                    {
                    if (!_isMouseDown)
                    {
                    this.Cursor = _cursor[i];
                    break;
                    }
                }
            }


            if (_isMouseDown)
            {
                if (_indexMouseDown < 0)
                {
                    return;
                }
                // Only the body drag (case 8) uses delta; handle cases place the dragged edge
                // directly at the mouse.
                Point delta = new Point(e.X - _currentMouseDown.X, e.Y - _currentMouseDown.Y);

                // The box is kept so that a result that comes out too small can be rolled back at
                // the end.
                var tempRectange = _currentRectange;
                switch (_indexMouseDown)
                {
                    case 0:
                        // The top-left corner follows the mouse while the bottom-right stays
                        // fixed: for (20,20,150,80) and the mouse at (30,25), the box becomes
                        // (30,25,140,75).
                        _currentRectange = new Rectangle(e.X, e.Y, _currentRectange.X + _currentRectange.Width - e.X, _currentRectange.Y + _currentRectange.Height - e.Y);
                        break;
                    case 1:
                        _currentRectange = new Rectangle(_currentRectange.X, e.Y, _currentRectange.Width, _currentRectange.Y + _currentRectange.Height - e.Y);
                        break;
                    case 2:
                        _currentRectange = new Rectangle(_currentRectange.X, e.Y, e.X - _currentRectange.X, _currentRectange.Y + _currentRectange.Height - e.Y);
                        break;
                    case 3:
                        // The right-edge handle changes only the width, so dragging left of X
                        // gives a negative width, which the size check rejects.
                        _currentRectange = new Rectangle(_currentRectange.X, _currentRectange.Y, e.X - _currentRectange.X, _currentRectange.Height);
                        break;
                    case 4:
                        _currentRectange = new Rectangle(_currentRectange.X, _currentRectange.Y, e.X - _currentRectange.X, e.Y - _currentRectange.Y);
                        break;
                    case 5:
                        _currentRectange = new Rectangle(_currentRectange.X, _currentRectange.Y, _currentRectange.Width, e.Y - _currentRectange.Y);
                        break;
                    case 6:
                        _currentRectange = new Rectangle(e.X, _currentRectange.Y, _currentRectange.Width + _currentRectange.X - e.X, e.Y - _currentRectange.Y);
                        break;
                    case 7:
                        _currentRectange = new Rectangle(e.X, _currentRectange.Y, _currentRectange.Width + _currentRectange.X - e.X, _currentRectange.Height);
                        break;
                    case 8:
                        // For example, with a backup at (20,20), a press at (50,40) and the mouse
                        // now at (70,45), delta is (20,5) and the box moves to (40,25) with its
                        // size unchanged.
                        _currentRectange = new Rectangle(_backUpRectange.X + delta.X, _backUpRectange.Y + delta.Y, _backUpRectange.Width, _backUpRectange.Height);
                        break;
                    default:
                        break;
                }
                // Clamping goes in this order: origin to zero or more, then size capped to the
                // bounds, then the box shifted back so its far edge fits.
                if (_currentRectange.X < 0)
                {
                    _currentRectange.X = 0;
                }

                if (_currentRectange.Y < 0)
                {
                    _currentRectange.Y = 0;
                }

                // A box wider than the bounds is cut to the bounds' width before the right edge is
                // checked, so the shift below never pushes X negative.
                if (_currentRectange.Width > _fixedRectange.Width)
                {
                    _currentRectange.Width = _fixedRectange.Width;
                }
                if (_currentRectange.Width + _currentRectange.X > _fixedRectange.Width)
                {
                    _currentRectange.X = _fixedRectange.Width - _currentRectange.Width;
                }

                if (_currentRectange.Height > _fixedRectange.Height)
                {
                    _currentRectange.Height = _fixedRectange.Height;
                }
                if (_currentRectange.Height + _currentRectange.Y > _fixedRectange.Height)
                {
                    _currentRectange.Y = _fixedRectange.Height - _currentRectange.Height;
                }

                // Any result 20 pixels or smaller in either direction, including a flipped box
                // with negative size, reverts to the rectangle from before this move event.
                if (_currentRectange.Width <= 20 || _currentRectange.Height <= 20)
                {
                    _currentRectange = tempRectange;
                }
                this.Invalidate(true);

            }
        }

        /// <summary>
        /// Unlike Rectangle.Contains, this includes the right and bottom edges, so a 6-pixel handle
        /// at X=17 matches X from 17 through 23.
        /// </summary>
        private bool CheckPointInRectange(Rectangle rc, Point location)
        {
            if (location.X >= rc.X && location.X <= rc.X + rc.Width)
            {
                if (location.Y >= rc.Y && location.Y <= rc.Y + rc.Height)
                {
                    return true;
                }
            }

            return false;
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            using Pen p = new Pen(Color.Red, 1);
            using Pen m = new Pen(Color.Blue, 2);
            using Pen m2 = new Pen(Color.Blue, 1);
            using Brush b = new SolidBrush(Color.Red);
            using Brush b2 = new SolidBrush(Color.Blue);

            // Comment mode draws the edited box as a comment with DocNumber; the saved signature
            // box appears only as a red outline, and only on its page.
            if (_showRecComment)
            {
                if (CommentPage == -1 || CommentPage == CurrentPage)
                {
                    SetTextToRectangle(e, m, _currentRectange, DocNumber);
                }
                if (SigPage == CurrentPage && _showRecSignature)
                {
                    e.Graphics.DrawRectangle(p, _recSignature);
                }
            }
            else
            {
                if (_showRecSignature)
                {
                    e.Graphics.DrawRectangle(p, _currentRectange);
                }
            }

            // A committed comment is drawn from _recCurrentComment, so it stays visible after
            // comment mode ends.
            if (_isCommentSet)
            {
                if (CommentPage == CurrentPage)
                {
                    SetTextToRectangle(e, m2, _recCurrentComment, DocNumber);
                }

            }

            // The live coordinates are shown in the parent's Text, such as a form title.
            this.Parent.Text = $"X = {_currentRectange.X}, Y= {_currentRectange.Y} , Width = {_currentRectange.Width}, Height = {_currentRectange.Height}";
            // Handles are 6-pixel squares in signature mode and 4-pixel squares in comment mode.
            int handleHalfSize = 3;

            if (_showRecComment)
            {
                handleHalfSize = 2;
            }
            // Each handle is centered on a corner or edge midpoint; for (20,20,150,80) with
            // half-size 3, handle 0 is (17,17,6,6), handle 2 is (167,17) and handle 4 is (167,97).
            _rc[0] = new Rectangle(_currentRectange.X - handleHalfSize, _currentRectange.Y - handleHalfSize, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[0] = Cursors.SizeNWSE;
            _rc[1] = new Rectangle(_currentRectange.X + _currentRectange.Width / 2 - handleHalfSize, _rc[0].Y, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[1] = Cursors.SizeNS;
            _rc[2] = new Rectangle(_currentRectange.X + _currentRectange.Width - handleHalfSize, _rc[0].Y, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[2] = Cursors.SizeNESW;
            _rc[3] = new Rectangle(_rc[2].X, _currentRectange.Y + _currentRectange.Height / 2 - handleHalfSize, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[3] = Cursors.SizeWE;
            _rc[4] = new Rectangle(_rc[2].X, _currentRectange.Y + _currentRectange.Height - handleHalfSize, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[4] = Cursors.SizeNWSE;
            _rc[5] = new Rectangle(_rc[1].X, _rc[4].Y, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[5] = Cursors.SizeNS;
            _rc[6] = new Rectangle(_rc[0].X, _rc[4].Y, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[6] = Cursors.SizeNESW;
            _rc[7] = new Rectangle(_rc[0].X, _rc[3].Y, handleHalfSize * 2, handleHalfSize * 2);
            _cursor[7] = Cursors.SizeWE;
            // Signature mode paints all eight handles in red and the preview; comment mode paints
            // only the four corner handles in blue, but MouseDown still hit-tests all eight.
            if (!_showRecComment)
            {
                if (_showRecSignature)
                {
                    for (int i = 0; i <= 7; i++)
                    {
                        e.Graphics.FillRectangle(b, _rc[i]);
                    }
                    SigPage = CurrentPage;
                    //Ham xu ly việc vẽ ở đây
                    switch (SigType)
                    {
                        case 0:
                            {
                                PreviewDescOnly(e, p, _currentRectange);
                                break;
                            }
                        case 1:
                            {
                                PreviewImageAndDesc(e, p, _currentRectange);
                                break;
                            }
                        case 2:
                            {
                                PreviewImageOnly(e, _currentRectange);
                                break;
                            }
                    }
                    
                }
            }
            else
            {
                e.Graphics.FillRectangle(b2, _rc[0]);
                e.Graphics.FillRectangle(b2, _rc[2]);
                e.Graphics.FillRectangle(b2, _rc[4]);
                e.Graphics.FillRectangle(b2, _rc[6]);
            }

            // The comment box is saved on every paint so that leaving and re-entering comment mode
            // resumes it.
            if (_showRecComment)
            {
                _recCurrentComment = _currentRectange;
                _recCommentDefault = _currentRectange;
            }
        }


        /// <summary>
        /// The text wraps inside the box in Times New Roman at DocNumTextSize points, and then the
        /// box outline is drawn with the given pen.
        /// </summary>
        private void SetTextToRectangle(PaintEventArgs e, Pen p, Rectangle rec, string tex)
        {
            using (System.Drawing.Font myFont = new System.Drawing.Font("Times New Roman", DocNumTextSize, FontStyle.Regular, GraphicsUnit.Point))
            {
                TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, tex, myFont, rec, Color.Black, flags);
                e.Graphics.DrawRectangle(p, rec);
            }
        }

        /// <summary>
        /// This matches SetTextToRectangle but uses SigSizeText and draws no border.
        /// </summary>
        private void SetOnlyTextToRectangle(PaintEventArgs e, Pen p, Rectangle rec, string tex)
        {
            using (System.Drawing.Font myFont = new System.Drawing.Font("Times New Roman", SigSizeText, FontStyle.Regular, GraphicsUnit.Point))
            {
                TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, tex, myFont, rec, Color.Black, flags);
            }
        }
        /// <summary>
        /// The logo is fitted and centered in the whole box; with no logo, nothing is drawn.
        /// </summary>
        private void PreviewImageOnly(PaintEventArgs e, Rectangle _currentRectange)
        {
            if (Logo == null) return;

            using var intLogo = ScaleImage(Logo, _currentRectange.Width, _currentRectange.Height);

            var recText = new Rectangle(_currentRectange.X, _currentRectange.Y, _currentRectange.Width, _currentRectange.Height);

            e.Graphics.DrawImage(intLogo, recText);
        }

        /// <summary>
        /// The box is split 40/60: for a width of 150, the logo area is 60 wide at X and the
        /// description starts at X+60 with width 90. The text is drawn even when there is no logo.
        /// </summary>
        private void PreviewImageAndDesc(PaintEventArgs e, Pen p, Rectangle _currentRectange)
        {
            var recText = new Rectangle(_currentRectange.X + ((_currentRectange.Width * 40) / 100), _currentRectange.Y,
                    (_currentRectange.Width * 60) / 100, _currentRectange.Height);

            SetOnlyTextToRectangle(e, p, recText, Description);

            if (Logo == null) return;

            using var intLogo = ScaleImage(Logo, (_currentRectange.Width * 40) / 100, _currentRectange.Height);

            var recImage = new Rectangle(_currentRectange.X, _currentRectange.Y,
                    (_currentRectange.Width * 40) / 100, _currentRectange.Height);

            e.Graphics.DrawImage(intLogo, recImage);
        }
        /// <summary>
        /// The text starts 30% of the height down, for example 24 pixels for a height of 80, but
        /// the text rectangle keeps the full height.
        /// </summary>
        private void PreviewDescOnly(PaintEventArgs e, Pen p, Rectangle _currentRectange)
        {
            var recText = new Rectangle(_currentRectange.X, _currentRectange.Y + ((_currentRectange.Height * 30) / 100), _currentRectange.Width, _currentRectange.Height);
            SetOnlyTextToRectangle(e, p, recText, Description);

        }

        /// <summary>
        /// resize image theo kích thước width, height
        /// </summary>
        /// <param name="image">Image cần resize</param>
        /// <param name="maxWidth">Width của image được resize</param>
        /// <param name="maxHeight">Height của image được resize</param>
        /// <returns></returns>
        private Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            // The smaller ratio keeps the aspect ratio: a 100x200 logo fitted into 60x80 gives
            // ratioX 0.6 and ratioY 0.4, so it is drawn at 40x80.
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            // The caller owns the returned bitmap and disposes it with using.
            var newImage = new Bitmap(Math.Abs(maxWidth), Math.Abs(maxHeight));
            int PosWidth;
            int PosHeight;
            using (var graphics = Graphics.FromImage(newImage))
            {
                // The image is centered vertically; for the 40x80 example, PosHeight is 0.
                PosHeight = maxHeight / 2 - newHeight / 2;
                // Image-only mode centers horizontally (PosWidth 10 in the example); otherwise the
                // image is right-aligned (PosWidth 20) so it sits next to the description area.
                if (SigType == 2)
                {
                    PosWidth = maxWidth / 2 - newWidth / 2;
                }
                else
                {
                    PosWidth = maxWidth - newWidth;
                }
                graphics.DrawImage(image, PosWidth, PosHeight, newWidth, newHeight);
            }

            return newImage;
        }
        #endregion
    }
}
