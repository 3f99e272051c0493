/*
 * Runs a full-window slideshow over the current course's slides. Each slide is shown as an image,
 * or as a video with play, pause, stop and a seek slider when decoding it as an image throws. A
 * three-slot cache holds the previous, current and next slide. fadeOut shifts that cache, loads
 * the new neighbour, saves and restores per-slide ink, and cross-fades with storyboards while
 * inAnimationMode blocks further navigation. Over the slide an InkCanvas offers a pen, an eraser
 * and click-driven line, ellipse, rectangle and arrow tools, whose previews become ink strokes.
 * Slides with interactive data get question rectangles mapped from image pixels to layout, and
 * answer images that are dragged onto them with the mouse or with keys from the keyboard device
 * listener. A check then compares each placed answer's index with the index its question expects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using Microsoft.Win32;
using System.Windows.Ink;
using Voyager.Utils;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using SchoolSlider.DataModel;
using System.Management;
using System.Windows.Media.Imaging;
using System.Timers;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Data.SqlTypes;
using System.Windows.Markup;
using static SchoolSlider.KeyboardDeviceListener;

namespace SchoolSlider
{
    /// <summary>
    /// Interaction logic for SlideshowWindow.xaml
    /// </summary>
    public partial class SlideshowWindow : Window
    {
        int curEffectModel = 1;
        const int DEFAULT_WIDTH = 5;
        TimeSpan slideDuration = TimeSpan.FromSeconds(5);
        TimeSpan ANIMATION_DURATION = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Slot 0 holds the previous slide, slot 1 the current one and slot 2 the next one. For a
        /// loaded slot, either images holds a bitmap and videos holds null, or videos holds a file
        /// path because decoding the slide as an image threw.
        /// </summary>
        BitmapImage[] images = new BitmapImage[4];
        string[] videos = new string[4];
        /// <summary>
        /// slides and slidesClasses are parallel: slides[i] is the slideIdx of slidesClasses[i].
        /// GlobalVars.curSlideIndex indexes these two lists, not the course's full slide list.
        /// </summary>
        List<int> slides = new List<int>();
        List<CoursItemPacked> slidesClasses = new List<CoursItemPacked>();
        /// <summary>
        /// Slot of images that setImage shows; it is set to 1, the current-slide slot, when the
        /// window loads.
        /// </summary>
        int curIdx;
        int curLocalIdx;
        /// <summary>
        /// Set while a fade-out and fade-in pair runs; fadeOut returns at once while it is true, so
        /// repeated presses cannot shift the cache again mid-animation.
        /// </summary>
        private bool inAnimationMode;
        /// <summary>
        /// Tool restored when the drawing panel is reopened; bDraw_Click stores the active tool
        /// here and sets paintMode to NOTHING when hiding the panel.
        /// </summary>
        PAINT_TOOLS paintModeSaved = PAINT_TOOLS.PEN;
        public enum PAINT_TOOLS
        {
            NOTHING,
            PEN, ERASER,
            LINE,CIRCLE,RECTANGLE,ARROW,TEXT
        };
        PAINT_TOOLS paintMode;
        List<Point> curLine = new List<Point>();
        /// <summary>
        /// pointA is the first click of a two-click shape and pointB the latest pointer position or
        /// second click; isPointA is true while the next left click starts a new shape.
        /// </summary>
        Point pointA, pointB;
        bool isPointA = true;
        double curWidth = 1;
        /// <summary>
        /// curBrush paints the WPF preview shapes and the width sample, while curColor colours
        /// committed ink strokes; the colour picker handler updates both together.
        /// </summary>
        Brush curBrush = Brushes.Black;
        Color curColor = Colors.Black;
        ImageSource oldImgSrc;
        Button oldButton;
        Storyboard curSb;
        /// <summary>
        /// Ink per slide, keyed by the slide object: storeCurrentInk fills it when a slide is left
        /// and restoreCurrentInk reads it after the next slide has faded in.
        /// </summary>
        Dictionary<CoursItemPacked, StrokeCollection> inkValues = new Dictionary<CoursItemPacked, StrokeCollection>();
        Dictionary<Button, ImageSource> buttonPrevVals = new Dictionary<Button, ImageSource>();
        /// <summary>
        /// rects[i] is the overlay for one question and questionAnswers[i] records whether an
        /// answer has been placed on it; both are filled together in setupInterVisibility and
        /// emptied together by clearQuestions.
        /// </summary>
        List<Rectangle> rects = new List<Rectangle>();
        /// <summary>
        /// Question rectangle currently highlighted green during a drag, kept so it can be turned
        /// blue again when the dragged answer moves off it.
        /// </summary>
        Rectangle lastRect;
        /// <summary>
        /// Answer images placed on question rectangles; each Tag is a Tuple of the InterAnswer and
        /// the Rectangle the image covers.
        /// </summary>
        List<Image> answers = new List<Image>();
        List<bool> questionAnswers = new List<bool>();
        private bool isDragMode;
        private bool isPausedVideo;
        /// <summary>
        /// True while an answer is being dragged with keyboard device keys; arrow keys then move
        /// the answer instead of changing slide, and mouse moves are ignored.
        /// </summary>
        private bool isKeyboardMode;
        /// <summary>
        /// Polyline holding the committed vertices of the line being drawn; it lives only until a
        /// right click turns it into an ink stroke.
        /// </summary>
        Polyline curPolyline;
        
        public SlideshowWindow()
        {
            InitializeComponent();
            Loaded += SlideshowWindow_Loaded;
            Closed += SlideshowWindow_Closed;

            // Only entries with a non-negative slideIdx are shown; the other entries are left out
            // of both lists.
            foreach (CoursItemPacked c in GlobalVars.curPackedCourse.slides)
            {
                if (c.slideIdx >= 0)
                {
                    slides.Add(c.slideIdx);
                    slidesClasses.Add(c);
                }
            }
            // Converts the remembered position in the course's full slide list into a position in
            // the filtered list. With course entries whose slideIdx values are 3, -1 and 7 and a
            // remembered index of 2, the entry with slideIdx 7 is found at filtered index 1. An
            // entry that was filtered out makes IndexOf return -1.
            GlobalVars.curSlideIndex = slidesClasses.IndexOf(GlobalVars.curPackedCourse.slides[GlobalVars.courseLastSelectionMap[GlobalVars.curPackedCourse]]);
            // InkCanvas marks mouse button events as handled itself, so these handlers are
            // registered with handledEventsToo set to true; that way the shape tools still receive
            // the clicks.
            inkMain.AddHandler(Canvas.MouseLeftButtonDownEvent, new MouseButtonEventHandler(inkMain_MouseLeftButtonDown), true);
            inkMain.AddHandler(Canvas.MouseRightButtonDownEvent, new MouseButtonEventHandler(inkMain_MouseRightButtonDown), true);
            // When this changes the slider's value, its ValueChanged handler copies the width into
            // the ink attributes and curWidth.
            lineWidthSlider.Value = DEFAULT_WIDTH;
        }

        private void SlideshowWindow_Closed(object sender, EventArgs e)
        {
            // The keyboard listener is global and outlives this window; without unsubscribing, the
            // closed window would keep reacting to key presses.
            GlobalVars.keyboardDeviceListener.OnKeyPressed -= keyboardDeviceListener_OnKeyPressed;
        }

        /// <summary>
        /// Removes the question rectangles from the grid and empties both rects and
        /// questionAnswers, so the two lists stay the same length.
        /// </summary>
        private void clearQuestions()
        {
            foreach (var quest in rects)
            {
                scaleEffectGrid.Children.Remove(quest);
            }
            rects.Clear();
            questionAnswers.Clear();
        }

        /// <summary>
        /// Removes placed answer images but keeps one flag per question, resetting every flag to
        /// false. This keeps questionAnswers aligned with rects, and every question must be
        /// answered again before cancelCurrentDrag enables Check.
        /// </summary>
        private void clearAnswers()
        {
            foreach (var ans in answers)
            {
                scaleEffectGrid.Children.Remove(ans);
            }
            answers.Clear();
            for (int i = 0; i < questionAnswers.Count; i++)
            {
                questionAnswers[i] = false;
            }
        }

        /// <summary>
        /// Rebuilds the interactive layer for the slide at GlobalVars.curSlideIndex. Old overlays
        /// are removed first, the answer column and the Check and Reset buttons are shown only when
        /// the slide has interactive data, and the question rectangles are added later through the
        /// dispatcher.
        /// </summary>
        void setupInterVisibility()
        {
            //clear current
            if (rects.Count > 0)
            {
                clearQuestions();
                clearAnswers();
            }
            
            //setup updated

            if (slidesClasses[GlobalVars.curSlideIndex].inter != null)
            {
                gridInteractive.Visibility = Visibility.Visible;
                // The list shows the slide's answers, so the DataContext of each generated item is
                // an InterAnswer, which the mouse drag handler passes on as the drag tag.
                listBoxInter.ItemsSource = slidesClasses[GlobalVars.curSlideIndex].inter.answers;

                bCheck.Visibility = Visibility.Visible;
                bReset.Visibility = Visibility.Visible;
                // Check stays disabled until cancelCurrentDrag finds every question answered.
                bCheck.IsEnabled = false;
                
            }
            else
            {
                gridInteractive.Visibility = Visibility.Hidden;

                bCheck.Visibility = Visibility.Hidden;
                bReset.Visibility = Visibility.Hidden;
            }
            // The rectangles are built two dispatcher passes later, first at Render and then at
            // Background priority, so layout has sized image2 for the new slide before setupBounds
            // reads its actual size.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                updateSizes();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                       if (slidesClasses[GlobalVars.curSlideIndex].inter != null)
                       {
                 
                           foreach (var q in slidesClasses[GlobalVars.curSlideIndex].inter.questions)
                           {
                               Rectangle el = new Rectangle();
                               setupBounds(el, q.position.X, q.position.Y,
                                   q.position.X + q.position.Width, q.position.Y + q.position.Height, image2);
                               el.Visibility = Visibility.Visible;
                               el.Stroke = Brushes.Blue;
                               el.StrokeThickness = 7;
                               el.RadiusX = 10;
                               el.RadiusY = 10;
                               // The question is kept in Tag so a drop and the check can read its
                               // pixel position and expected answer index from the rectangle.
                               el.Tag = q;
                               scaleEffectGrid.Children.Add(el);
                               rects.Add(el);
                               // One false flag is appended per rectangle, so questionAnswers[i]
                               // always belongs to rects[i].
                               questionAnswers.Add(false);
                           }
                           
                       }
                   }), System.Windows.Threading.DispatcherPriority.Background);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Maps a box given in source-image pixels onto the layout of baseEl, treating baseEl as
        /// centred in its parent. It scales by displayed size over pixel size and adds half the gap
        /// to the parent. Example: PixelWidth 1000 shown at ActualWidth 500 gives scaleX 0.5, and a
        /// parent width of 700 gives px0 100. Then x0 200 and x1 400 give Width 100, a left margin
        /// of 200 and a right margin of 500 - 200 + 100 = 400, which with the width add up to 700.
        /// baseEl.Source must be a BitmapImage.
        /// </summary>
        private void setupBounds(FrameworkElement fe, double x0, double y0, double x1, double y1, Image baseEl)
        {
            double scaleX = baseEl.ActualWidth / (baseEl.Source as BitmapImage).PixelWidth;
            double scaleY = baseEl.ActualHeight / (baseEl.Source as BitmapImage).PixelHeight;
            double px0 = ((baseEl.Parent as FrameworkElement).ActualWidth - baseEl.ActualWidth) / 2;
            double py0 = ((baseEl.Parent as FrameworkElement).ActualHeight - baseEl.ActualHeight) / 2;
            // Abs together with Min and Max lets the two corners arrive in either order.
            fe.Width = Math.Abs(x0 - x1) * scaleX;
            fe.Height = Math.Abs(y0 - y1) * scaleY;
            fe.Margin = new Thickness(
                px0 + Math.Min(x0, x1) * scaleX,
                py0 + Math.Min(y0, y1) * scaleY, 
                baseEl.ActualWidth - Math.Max(x0, x1)*scaleX + px0, 
                baseEl.ActualHeight - Math.Max(y0, y1)*scaleY+py0);
        }

        private void updateSizes()
        {
            double w = gridImageMain.ActualWidth;
            double h = gridImageMain.ActualHeight;
        }

        /// <summary>
        /// Fills the three cache slots around the current slide, prepares video playback if the
        /// current slide is a video, shows it, schedules the interactive layer and only then
        /// subscribes to keyboard device keys.
        /// </summary>
        void SlideshowWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ResizeMode=ResizeMode.NoResize;
            
            double destWidth = this.Width;
            double destHeight = this.Height;
            {
                try
                {
                    // The previous slot is loaded only when a previous slide exists; on the first
                    // slide slot 0 stays empty.
                    if (GlobalVars.curSlideIndex - 1 >= 0)
                    {
                        try
                        {
                            // As in every slot load, a slide that cannot be decoded as an image is
                            // treated as a video, and the catch fetches its video file path
                            // instead.
                            images[0] = Utils.imageFromBytes(CryptoDataProvider.getSlide(slides[GlobalVars.curSlideIndex - 1]));
                            videos[0] = null;
                        }
                        catch (Exception)
                        {
                            videos[0] = Utils.getVideoFile(slides[GlobalVars.curSlideIndex - 1]);
                        }
                    }
                    try
                    {
                        images[1] = Utils.imageFromBytes(CryptoDataProvider.getSlide(slides[GlobalVars.curSlideIndex]));
                        videos[1] = null;
                    }
                    catch (Exception)
                    {
                        videos[1] = Utils.getVideoFile(slides[GlobalVars.curSlideIndex]);

                        // The video storyboard is prepared here but not started; playback begins
                        // when Play calls Begin.
                        setupVideoUI(true);
                        Storyboard sb = new Storyboard();
                        MediaTimeline mediaTimeline = new MediaTimeline(new Uri(videos[1]));
                        // MediaTimeChanged moves the seek slider each time the timeline's current
                        // time changes.
                        mediaTimeline.CurrentTimeInvalidated += MediaTimeChanged;
                        sb.Children.Add(mediaTimeline);
                        // The seek slider stays disabled until Element_MediaOpened knows the
                        // duration.
                        timelineSlider.IsEnabled = false;
                        Storyboard.SetTarget(mediaTimeline, myMediaElement);
                        curSb = sb;
                        curSb.Completed += curSb_Completed;
                        isPausedVideo = false;
                    }
                    if (GlobalVars.curSlideIndex + 1 < slides.Count)
                    {
                        try
                        {
                            images[2] = Utils.imageFromBytes(CryptoDataProvider.getSlide(slides[GlobalVars.curSlideIndex + 1]));
                            videos[2] = null;
                        }
                        catch (Exception)
                        {
                            videos[2] = Utils.getVideoFile(slides[GlobalVars.curSlideIndex + 1]);
                        }
                    }
                }
                catch (Exception exx)
                {
                    // Any exception escaping the slot loads is shown in a message box, and the
                    // window still opens with whichever slots were filled.
                    MessageBox.Show("Ошибка при загрузке слайда: " + exx);
                }
            }

            // Slot 1 is the current slide, so setImage below shows it on image2.
            curIdx = 1;
            setupLocalIdx();

            setupButtonsState();
            setImage(image2);
            // Deferred so the window has been laid out before setupInterVisibility and its own
            // deferred steps measure image2.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                setupInterVisibility();
            }));
            GlobalVars.keyboardDeviceListener.OnKeyPressed += keyboardDeviceListener_OnKeyPressed;
        }

        /// <summary>
        /// Dispatches keys from the keyboard device listener. Digit keys start dragging an answer,
        /// arrow keys move it or change slide, Enter drops it or runs the check, and Exit abandons
        /// the drag or closes the window.
        /// </summary>
        private void keyboardDeviceListener_OnKeyPressed(KeybDeviceKeys key)
        {
            // While the result overlay is shown, any key only dismisses it, just as a click does
            // in GridMain_OnMouseUp.
            if(gridGrayOut.Visibility==Visibility.Visible)
            {
                gridGrayOut.Visibility = Visibility.Hidden;
                gridFinal.Visibility = Visibility.Hidden;
                return;
            }
            // Distance in layout units that the dragged answer moves per arrow key press.
            const int INTER_IMAGE_SHIFT = 10;

            switch (key)
            {
                case KeybDeviceKeys.KEY_EXIT:
                    if (!isKeyboardMode)
                    {
                        this.Close();
                    }
                    else
                    {
                        // Exit during a keyboard drag abandons the answer: the border is hidden
                        // and nothing is placed on a question.
                        isKeyboardMode = false;
                        cancelCurrentDrag();
                    }
                    break;
                case KeybDeviceKeys.KEY_KEYNUM_1:
                case KeybDeviceKeys.KEY_KEYNUM_2:
                case KeybDeviceKeys.KEY_KEYNUM_3:
                case KeybDeviceKeys.KEY_KEYNUM_4:
                case KeybDeviceKeys.KEY_KEYNUM_5:
                case KeybDeviceKeys.KEY_KEYNUM_6:
                case KeybDeviceKeys.KEY_KEYNUM_7:
                case KeybDeviceKeys.KEY_KEYNUM_8:
                case KeybDeviceKeys.KEY_KEYNUM_9:
                case KeybDeviceKeys.KEY_KEYNUM_10:
                case KeybDeviceKeys.KEY_KEYNUM_11:
                case KeybDeviceKeys.KEY_KEYNUM_12:
                case KeybDeviceKeys.KEY_KEYNUM_13:
                case KeybDeviceKeys.KEY_KEYNUM_14:
                case KeybDeviceKeys.KEY_KEYNUM_15:
                    // Digit keys are ignored while a keyboard drag is already running and on
                    // slides without interactive data.
                    if (isKeyboardMode)
                        break;
                    if (slidesClasses[GlobalVars.curSlideIndex].inter == null)
                        break;
                    // The answer index is the key's numeric enum value minus one; keys past the
                    // number of answers do nothing.
                    var index = (int) key - 1;
                    if (index < slidesClasses[GlobalVars.curSlideIndex].inter.answers.Count)
                    {
                        isKeyboardMode = true;
                        var curAnswer = slidesClasses[GlobalVars.curSlideIndex].inter.answers[index];
                        var container = listBoxInter.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                        var image = container.GetObjectsByClass<Image>();
                        // Negating this offset gives the chosen answer image's vertical position
                        // in the list, so the dragged border starts at that height shifted by 50.
                        var listBoxAbsolutePos = listBoxInter.TransformToVisual(image).Transform(new Point(0, 0));
                        StartImageDragging(image.Source, curAnswer);
                        // dragTo subtracts the answer column width from X, so passing that
                        // width puts the border at the left edge of the image area.
                        dragTo(new Point(gridInteractive.Width, -listBoxAbsolutePos.Y + 50));
                    }
                    break;
                case KeybDeviceKeys.KEY_ENTER:
                    if (isKeyboardMode)
                    {
                        isKeyboardMode = false;
                        // GridMain_OnMouseUp does not read its arguments, so the drop runs with
                        // nulls; keyboard mode is cleared first so arrow keys return to slide
                        // navigation.
                        GridMain_OnMouseUp(null, null);
                    }else
                    if (bCheck.IsEnabled && bCheck.Visibility == Visibility.Visible)
                    {
                        // Without a drag, Enter presses Check, but only when it is visible and
                        // enabled, that is, on an interactive slide with every question answered.
                        bCheck_Click(null, null);
                    }
                    break;
               // Without a keyboard drag, Left and Right change slide like the Prev and Next
               // buttons.
               case KeybDeviceKeys.KEY_LEFT:
                    if (isKeyboardMode)
                    {
                        // The border moves left only while its left margin is more than one step
                        // from 0; with Margin.Left 35 it moves to 25, and with 8 it stays put.
                        if (borderDragged.Margin.Left > INTER_IMAGE_SHIFT)
                        {
                            // The answer column width is added back because dragTo subtracts
                            // it; the net effect moves the border by INTER_IMAGE_SHIFT.
                            dragTo(new Point(borderDragged.Margin.Left - INTER_IMAGE_SHIFT + gridInteractive.ActualWidth, borderDragged.Margin.Top));
                        }
                    }
                    else
                        fadeOut(false);
                    break;
                case KeybDeviceKeys.KEY_RIGHT:
                    if (isKeyboardMode)
                    {
                        // The border moves right only while its right edge plus one step stays
                        // inside the width of gridImageMain.
                        if (borderDragged.Margin.Left + borderDragged.ActualWidth + INTER_IMAGE_SHIFT < gridImageMain.ActualWidth)
                        {
                            dragTo(new Point(borderDragged.Margin.Left + INTER_IMAGE_SHIFT + gridInteractive.ActualWidth, borderDragged.Margin.Top));
                        }
                    }
                    else
                        fadeOut(true);
                    break;
                  case KeybDeviceKeys.KEY_UP:
                    // Up and Down go through dragTo, which moves the border only while a drag is
                    // active; the border stays at least one step below the top.
                    if (borderDragged.Margin.Top > INTER_IMAGE_SHIFT)
                    {
                        dragTo(new Point(borderDragged.Margin.Left+ gridInteractive.ActualWidth, borderDragged.Margin.Top - INTER_IMAGE_SHIFT));
                    }
                    break;
                 case KeybDeviceKeys.KEY_DOWN:
                    // The border moves down only while its bottom edge plus one step stays inside
                    // the height of gridImageMain.
                    if (borderDragged.Margin.Top + borderDragged.ActualHeight + INTER_IMAGE_SHIFT < gridImageMain.ActualHeight)
                    {
                        dragTo(new Point(borderDragged.Margin.Left + gridInteractive.ActualWidth, borderDragged.Margin.Top + INTER_IMAGE_SHIFT));
                    }
                    break;
            }
        }

        /// <summary>
        /// Switches the slide area between video mode and still mode. With show set, the video
        /// panel and transport controls become visible and the image, ink canvas and draw button
        /// collapse; with show cleared it is the reverse. Pause starts hidden in both cases because
        /// a newly shown video is not playing.
        /// </summary>
        private void setupVideoUI(bool show)
        {
            var invertRes = (show ? Visibility.Collapsed : Visibility.Visible);
            var res = (show ? Visibility.Visible : Visibility.Collapsed);
            videoPanel.Visibility = res;
            gridVideoUI.Visibility = res;
            image2.Visibility = invertRes;
            inkMain.Visibility = invertRes;
            bDraw.Visibility = invertRes;

            b_Play.Visibility = res;
            b_Pause.Visibility = Visibility.Hidden;
            b_Stop.Visibility = res;
        }

        /// <summary>
        /// When the video storyboard finishes, the controls go back to the stopped state, and
        /// isPausedVideo false makes the next Play restart with Begin.
        /// </summary>
        void curSb_Completed(object sender, EventArgs e)
        {
            isPausedVideo = false;
            b_Pause.Visibility = Visibility.Hidden;
            b_Play.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets curLocalIdx to 1 for a middle slide, 0 for the first slide and 2 for the last one;
        /// with a single slide both tests match and the later one leaves 2.
        /// </summary>
        void setupLocalIdx()
        {
            curLocalIdx = 1;
            if (GlobalVars.curSlideIndex == 0)
                curLocalIdx = 0;
            if (GlobalVars.curSlideIndex + 1 == slides.Count)
                curLocalIdx = 2;
        }

        /// <summary>
        /// Shows the bitmap from slot curIdx of the cache on the given Image.
        /// </summary>
        void setImage(Image img)
        {
            img.Source = images[curIdx];
        }

        private void bPrev_Click(object sender, RoutedEventArgs e)
        {
            
            fadeOut(false);
        }

        private void bNext_Click(object sender, RoutedEventArgs e)
        {
            fadeOut(true);
        }

        private void bClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Mirrors the bounds that fadeOut checks: Prev is off on the first slide and Next on the
        /// last, so a one-slide course disables both.
        /// </summary>
        void setupButtonsState()
        {
            bPrev.IsEnabled = (GlobalVars.curSlideIndex > 0);
            bNext.IsEnabled = (GlobalVars.curSlideIndex < slides.Count - 1);
        }

        /// <summary>
        /// Moves one slide forward or back. It shifts the three-slot cache, saves the ink of the
        /// slide being left, updates the index and the remembered selection, and loads the new
        /// neighbour. It then fades the old content out and the new content in; the overlay and the
        /// ink come back inside the animation callbacks.
        /// </summary>
        void fadeOut(bool forward)
        {
            // At either end the call does nothing, so keys and buttons need no bound check of
            // their own.
            if (!forward && GlobalVars.curSlideIndex == 0 || forward && GlobalVars.curSlideIndex == slides.Count-1)
                return;
            if (inAnimationMode)
                return;
            inAnimationMode = true;
            // A playing video is stopped before its slide is left.
            stopVideoIfNeed();
            var oldIdx = GlobalVars.curSlideIndex;

            // Whether the slide being left is a video is read before the slots shift, because it
            // decides which element fades out and whether video mode is switched off later.
            var isPrevVideo = false;
            if (videos[1]!=null)
            {
                isPrevVideo = true;
            }

            // Overlays are removed while the old slide is still shown; they are rebuilt after the
            // new slide appears.
            clearQuestions();
            clearAnswers();

            if (forward)
            {
                // Forward shift: current becomes previous and next becomes current, then slot 2 is
                // reloaded for the slide after the new current one, if there is one. At index 3 of
                // 6, moving forward makes slide 4 current and loads slide 5 into slot 2.
                images[0] = images[1];
                images[1] = images[2];
                videos[0] = videos[1];
                videos[1] = videos[2];

                // Ink must be stored before the index changes, because storeCurrentInk files it
                // under slidesClasses[GlobalVars.curSlideIndex] and then clears the canvas.
                storeCurrentInk();

                GlobalVars.curSlideIndex++;
                if (GlobalVars.curSlideIndex + 1 < slides.Count)
                {
                    try
                    {
                        images[2] = Utils.imageFromBytes(CryptoDataProvider.getSlide(slides[GlobalVars.curSlideIndex + 1]));
                        videos[2] = null;
                    }
                    catch (Exception)
                    {
                        videos[2] = Utils.getVideoFile(slides[GlobalVars.curSlideIndex + 1]);
                    }
                }
                // The selection is remembered as a position in the course's full slide list, which
                // the constructor converts back the next time the window opens.
                GlobalVars.courseLastSelectionMap[GlobalVars.curPackedCourse] = GlobalVars.curPackedCourse.slides.IndexOf(slidesClasses[GlobalVars.curSlideIndex]);
            }
            else
            {
                // Backward shift mirrors the forward one and reloads slot 0 for the slide before
                // the new current one.
                images[2] = images[1];
                images[1] = images[0];
                videos[2] = videos[1];
                videos[1] = videos[0];

                storeCurrentInk();

                GlobalVars.curSlideIndex--;
                try
                {
                    if (GlobalVars.curSlideIndex - 1 >= 0)
                    {
                        images[0] = Utils.imageFromBytes(CryptoDataProvider.getSlide(slides[GlobalVars.curSlideIndex - 1]));
                        videos[0] = null;
                    }
                }
                catch (Exception)
                {
                    videos[0] = Utils.getVideoFile(slides[GlobalVars.curSlideIndex - 1]);
                }
                GlobalVars.courseLastSelectionMap[GlobalVars.curPackedCourse] = GlobalVars.curPackedCourse.slides.IndexOf(slidesClasses[GlobalVars.curSlideIndex]);
            }
            setupLocalIdx();

            setupButtonsState();

            // The fade-out runs from the current opacity to 0 over ANIMATION_DURATION, on the
            // video panel when the old slide was a video and on image2 otherwise.
            Storyboard sb = new Storyboard();
            {
                var anim = new DoubleAnimation
                {
                    To = 0.0,
                    Duration = new Duration(ANIMATION_DURATION)
                };
                if (isPrevVideo)
                {
                    Storyboard.SetTarget(anim, videoPanel);
                }
                else
                {
                    Storyboard.SetTarget(anim, image2);
                }
                Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
                sb.Children.Add(anim);
            }
            sb.Completed += (d1, d2) =>
            {
                                // The interactive layer is rebuilt once the old content has faded
                                // out, and again after the fade-in finishes.
                                Dispatcher.BeginInvoke(new Action(() =>
                    {
                setupInterVisibility();
                }));
                setImage(image2);
                    
                            Storyboard sb1 = new Storyboard();
                            DoubleAnimation dblAnim;
                {
                    dblAnim = new DoubleAnimation
                    {
                        To = 1.0,
                        Duration = new Duration(ANIMATION_DURATION)
                    };

                    if (videos[curLocalIdx]==null)
                    {
                        if (isPrevVideo)
                        {
                            // Leaving a video for a still slide drops the video storyboard, so
                            // Play, Pause, Stop and seeking no longer act on it, and brings back
                            // the image and the ink canvas.
                            curSb = null;
                            setupVideoUI(false);
                        }                  
                        Storyboard.SetTarget(dblAnim, image2);
                    }
                    else
                    {
                        // For a video, the storyboard is built as in SlideshowWindow_Loaded and
                        // left unstarted, and the fade-in targets the video panel instead of
                        // image2.
                        setupVideoUI(true);
                        Storyboard videoSb = new Storyboard();
                        MediaTimeline mediaTimeline = new MediaTimeline(new Uri(videos[curLocalIdx]));
                        mediaTimeline.CurrentTimeInvalidated+=MediaTimeChanged;
                        videoSb.Children.Add(mediaTimeline);
                        timelineSlider.IsEnabled = false;
                        Storyboard.SetTarget(mediaTimeline, myMediaElement);
                        curSb = videoSb;
                        curSb.Completed += curSb_Completed;

                        Storyboard.SetTarget(dblAnim, videoPanel);
                    }
                    Storyboard.SetTargetProperty(dblAnim, new PropertyPath(OpacityProperty));
                    sb1.Children.Add(dblAnim);
                }
                            sb1.Completed += (d3, d4) =>
                {
                    // Navigation is unlocked only after the fade-in ends, and the new slide's
                    // saved ink is added back at that point.
                    inAnimationMode = false;
                    restoreCurrentInk();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        setupInterVisibility();
                    }));
                 };
                    
                            sb1.Begin();
            };
            sb.Begin();
        }

        void nextIdx()
        {
            if (curIdx > 3)
                curIdx = 0;
        }

        void scaleOut()
        {
            double coefX = 2, coefY = 2;
            int nidx = curIdx + 1;
            image2_2.Source = images[nidx];
            image2_2.Visibility = Visibility.Visible;
            Storyboard sb = new Storyboard();
            var animX = new DoubleAnimation()
            {
                To = coefX,
                Duration = new Duration(ANIMATION_DURATION),
                FillBehavior = FillBehavior.Stop
            };
            var animY = new DoubleAnimation()
            {
                To = coefY,
                Duration = new Duration(ANIMATION_DURATION),
                FillBehavior = FillBehavior.Stop
            };
            var anim0 = new DoubleAnimation()
            {
                From = 1,
                To = 0.0,
                Duration = new Duration(ANIMATION_DURATION),
                FillBehavior = FillBehavior.Stop
            };
            Storyboard.SetTarget(animX, image2);
            Storyboard.SetTarget(animY, image2);
            Storyboard.SetTarget(anim0, image2);
            Storyboard.SetTargetProperty(animX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTargetProperty(animY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTargetProperty(anim0, new PropertyPath(OpacityProperty));
            sb.Children.Add(anim0);
            sb.Children.Add(animX);
            sb.Children.Add(animY);

            sb.Completed += (d1, d2) =>
            {
                nextIdx();
                (image2.RenderTransform as ScaleTransform).ScaleX = 1;
                (image2.RenderTransform as ScaleTransform).ScaleY = 1;
                setImage(image2);
                image2.Visibility = Visibility.Visible;
                image2_2.Visibility = Visibility.Hidden;
            };
            sb.Begin();
        }

        static Matrix3D GetProjectionMatrix(PerspectiveCamera camera, double aspectRatio)
        {
            double fovInRadians = (camera.FieldOfView / 180.0) * Math.PI;
            double zn = camera.NearPlaneDistance;
            double zf = camera.FarPlaneDistance;

            double yscale = 1 / Math.Tan(fovInRadians / 2);
            double xscale = aspectRatio * yscale;
            double m33 = (zf == double.PositiveInfinity) ? -1 : (zf / (zn - zf));
            double m43 = zn * m33;

            return new Matrix3D(
                yscale, 0, 0, 0,
                0, xscale, 0, 0,
                0, 0, m33, -1,
                0, 0, m43, 0);
        }

        /// <summary>
        /// Brings the main window back by calling _Show on MainWindow.instance when this window
        /// closes.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            MainWindow.instance._Show();
        }

        /// <summary>
        /// Opens the link's URI with Process.Start.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// One width value drives the width sample line, the pen size, curWidth for the shape tools
        /// and the eraser size. The null checks let the handler run before those elements exist.
        /// </summary>
        private void lineWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lineWidthLine != null)
                lineWidthLine.StrokeThickness = e.NewValue;
            if (inkMain != null)
            {
                inkMain.DefaultDrawingAttributes.Width = e.NewValue;
                inkMain.DefaultDrawingAttributes.Height = e.NewValue;
            }
            curWidth = e.NewValue;
            // InkCanvas picks up a new EraserShape when the editing mode changes, so an active
            // eraser is switched off and on again to apply the new size.
            if (inkMain != null && inkMain.EditingMode == InkCanvasEditingMode.EraseByPoint)
            {
                inkMain.EditingMode = InkCanvasEditingMode.None;
                inkMain.EraserShape = new RectangleStylusShape(curWidth, curWidth);
                inkMain.EditingMode = InkCanvasEditingMode.EraseByPoint;
            }
        }

        /// <summary>
        /// Handles the shape tools; pen and eraser clicks are left to the InkCanvas itself. The
        /// first left click fixes pointA and shows a preview. For circle, rectangle and arrow the
        /// second left click turns the preview into an ink stroke and resets isPointA, while the
        /// line tool keeps adding vertices until a right click ends it.
        /// </summary>
        private void inkMain_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (paintMode == PAINT_TOOLS.LINE)
            {
                if (isPointA)
                {
                    // The polyline collects the committed vertices on the canvas, and curLineXaml
                    // is the rubber-band segment from the last vertex to the pointer.
                    pointA = pointB = e.GetPosition(inkMain);
                    isPointA = false;

                    curPolyline = new Polyline();
                    curPolyline.Stroke = curBrush;
                    curPolyline.StrokeThickness = curWidth;
                    curPolyline.Points.Add(pointA);
                    curLineXaml.Stroke = curBrush;
                    curLineXaml.StrokeThickness = curWidth;
                    inkMain.Children.Add(curPolyline);   
                    curLineXaml.X1 = pointA.X;
                    curLineXaml.Y1 = pointA.Y;
                    curLineXaml.X2 = pointA.X;
                    curLineXaml.Y2 = pointA.Y;
                    curLineXaml.Visibility = Visibility.Visible;
                }
                else
                {
                    pointB = e.GetPosition(inkMain);
                    curPolyline.Points.Add(pointB);
                    // The preview segment restarts at the new vertex, and MouseMove keeps its
                    // other end on the pointer.
                    curLineXaml.X1 = pointB.X;
                    curLineXaml.Y1 = pointB.Y;
                }
            }
            if (paintMode == PAINT_TOOLS.CIRCLE)
            {
                if (isPointA)
                {
                    pointA = pointB = e.GetPosition(inkMain);
                    isPointA = false;
                    
                    curEllipse.Visibility = Visibility.Visible;
                    curEllipse.Stroke = curBrush;
                    curEllipse.StrokeThickness = curWidth;
                    // With pointA equal to pointB, setupBounds gives the preview zero size at the
                    // click point.
                    setupBounds(curEllipse);
                }
                else
                {
                    pointB = e.GetPosition(inkMain);
                    curEllipse.Visibility = Visibility.Hidden;
                    var stylusCollection = new StylusPointCollection();

                    // The radii are shrunk by half the stroke width so the outer edge of the
                    // stroke lies on the dragged box. A at (0,0), B at (100,60) and width 4 give
                    // centre (50,30), rx 48 and ry 28.
                    var centerX = (pointA.X + pointB.X) / 2;
                    var centerY = (pointA.Y + pointB.Y) / 2;
                    var rx = Math.Abs(pointA.X - pointB.X) / 2 - curWidth / 2;
                    var ry = Math.Abs(pointA.Y - pointB.Y) / 2 - curWidth / 2;
                    // Points at 1 degree steps, 360 in all, approximate the ellipse as a single
                    // stroke.
                    double deltaAngle = 1 * Math.PI / 180;
                    double maxAngle = 2 * Math.PI;
                    for (double angle = 0; angle < maxAngle; angle+=deltaAngle)
                    {
                        double x = centerX + rx * Math.Cos(angle);
                        double y = centerY + ry * Math.Sin(angle);
                        stylusCollection.Add(new StylusPoint(x,y));
                    }
                    var stroke = new Stroke(stylusCollection);
                    // Pressure is ignored so every point is drawn at the full width.
                    stroke.DrawingAttributes.IgnorePressure = true;
                    stroke.DrawingAttributes.Width = curWidth;
                    stroke.DrawingAttributes.Height = curWidth;
                    stroke.DrawingAttributes.Color = curColor;
                    inkMain.Strokes.Add(stroke);
                    isPointA = true;
                }
            }
            if (paintMode == PAINT_TOOLS.RECTANGLE)
            {
                if (isPointA)
                {
                    pointA = pointB = e.GetPosition(inkMain);
                    isPointA = false;
                    
                    curRectangle.Visibility = Visibility.Visible;
                    curRectangle.Stroke = curBrush;
                    curRectangle.StrokeThickness = curWidth;
                    setupBounds(curRectangle);
                }
                else
                {
                    pointB = e.GetPosition(inkMain);
                    var stylusCollection = new StylusPointCollection();

                    // The corners are pulled in by half the width, like the ellipse radii, and the
                    // first corner is repeated to close the outline. A at (10,10), B at (110,60)
                    // and width 4 give corners from (12,12) to (108,58).
                    var wCoef = curWidth / 2;
                    var x0 = Math.Min(pointA.X, pointB.X) + wCoef;
                    var x1 = Math.Max(pointA.X, pointB.X) - wCoef;
                    var y0 = Math.Min(pointA.Y, pointB.Y)+ wCoef;
                    var y1 = Math.Max(pointA.Y, pointB.Y) - wCoef;
                    stylusCollection.Add(new StylusPoint(x0, y0));
                    stylusCollection.Add(new StylusPoint(x0, y1));
                    stylusCollection.Add(new StylusPoint(x1, y1)); stylusCollection.Add(new StylusPoint(x1, y0)); 
                    stylusCollection.Add(new StylusPoint(x0, y0));
                    var stroke = new Stroke(stylusCollection);
                    stroke.DrawingAttributes.IgnorePressure = true;
                    stroke.DrawingAttributes.Width = curWidth;
                    stroke.DrawingAttributes.Height = curWidth;
                    stroke.DrawingAttributes.Color = curColor;
                    inkMain.Strokes.Add(stroke);
                    curRectangle.Visibility = Visibility.Hidden;
                    isPointA = true;
                }
            }
            if (paintMode == PAINT_TOOLS.ARROW)
            {
                if (isPointA)
                {
                    pointA = pointB = e.GetPosition(inkMain);
                    isPointA = false;
                    
                    curArrow.Visibility = Visibility.Visible;
                    curArrow.Stroke = curBrush;
                    curArrow.StrokeThickness = curWidth;
                    curArrow.X1 = curArrow.X2 = pointA.X;
                    curArrow.Y1 = curArrow.Y2 = pointA.Y;
                    // Arrow heads are 12 long for widths under 10 and 1.5 times the width from 10
                    // upward, so width 20 gives 30.
                    if(curWidth < 10){
                        curArrow.ArrowLength = 12;
                    }else
                        curArrow.ArrowLength = curWidth * 1.5;
                }
                else
                {
                    pointB = e.GetPosition(inkMain);
                    var stylusCollection = new StylusPointCollection();
                    // The committed stroke is copied from the arrow control's own path geometry:
                    // the shaft's start and segment points, then each head's start and points when
                    // that head has any.
                    stylusCollection.Add(new StylusPoint(curArrow.pathfigLine.StartPoint.X, curArrow.pathfigLine.StartPoint.Y));
                    foreach (var p in curArrow.polysegLine.Points)
                    {
                        stylusCollection.Add(new StylusPoint(p.X, p.Y));
                    }
                    if (curArrow.polysegHead1.Points.Count > 0)
                    {
                        stylusCollection.Add(new StylusPoint(curArrow.pathfigHead1.StartPoint.X, curArrow.pathfigHead1.StartPoint.Y));
                        foreach (var p in curArrow.polysegHead1.Points)
                        {
                            stylusCollection.Add(new StylusPoint(p.X, p.Y));
                        }
                    }
                    if (curArrow.polysegHead2.Points.Count > 0)
                    {
                        stylusCollection.Add(new StylusPoint(curArrow.pathfigHead2.StartPoint.X, curArrow.pathfigHead2.StartPoint.Y));
                        foreach (var p in curArrow.polysegHead2.Points)
                        {
                            stylusCollection.Add(new StylusPoint(p.X, p.Y));
                        }
                    }
                    var stroke = new Stroke(stylusCollection);
                    stroke.DrawingAttributes.IgnorePressure = true;
                    stroke.DrawingAttributes.Width = curWidth;
                    stroke.DrawingAttributes.Height = curWidth;
                    stroke.DrawingAttributes.Color = curColor;
                    inkMain.Strokes.Add(stroke);
                    curArrow.Visibility = Visibility.Hidden;
                    isPointA = true;
                }
            }
        }

        private void inkMain_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Between the first click and the commit, this only updates previews: the end of the line
        /// preview, pointB for the ellipse and rectangle bounds, or the end of the arrow.
        /// </summary>
        private void inkMain_MouseMove(object sender, MouseEventArgs e)
        {
            if (paintMode == PAINT_TOOLS.LINE && !isPointA)
            { 
                curLineXaml.X2 = e.GetPosition(inkMain).X;
                curLineXaml.Y2 = e.GetPosition(inkMain).Y;
            }
            if (paintMode == PAINT_TOOLS.CIRCLE && !isPointA)
            {
                pointB = e.GetPosition(inkMain);
                setupBounds(curEllipse);
            }
            if (paintMode == PAINT_TOOLS.RECTANGLE && !isPointA)
            {
                pointB = e.GetPosition(inkMain);
                setupBounds(curRectangle);
            }
            if (paintMode == PAINT_TOOLS.ARROW && !isPointA)
            {
                pointB = e.GetPosition(inkMain);
                curArrow.X2 = pointB.X;
                curArrow.Y2 = pointB.Y;
            }
        }

        /// <summary>
        /// Places a preview shape over the box spanned by pointA and pointB in inkMain coordinates,
        /// with the right and bottom margins measured from inkMain's size. A at (10,20) and B at
        /// (60,5) give Width 50, Height 15 and left and top margins of 10 and 5.
        /// </summary>
        void setupBounds(FrameworkElement fe)
        {
            fe.Width = Math.Abs(pointA.X - pointB.X);
            fe.Height = Math.Abs(pointA.Y - pointB.Y);
            fe.Margin = new Thickness(
                Math.Min(pointA.X, pointB.X), 
                Math.Min(pointA.Y, pointB.Y), inkMain.ActualWidth-Math.Max(pointA.X, pointB.X), inkMain.ActualHeight-Math.Max(pointA.Y, pointB.Y));
        }

        /// <summary>
        /// A right click ends a line: the polyline's vertices become one ink stroke with the
        /// current width and colour, and the temporary polyline is removed. Right clicks do nothing
        /// for other tools or before the first vertex.
        /// </summary>
        private void inkMain_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (paintMode == PAINT_TOOLS.LINE)
            {
                if (!isPointA)
                {
                    isPointA = true;
                    curLineXaml.Visibility = Visibility.Hidden;
                    var stylusCollection = new StylusPointCollection();
                    foreach (Point p in curPolyline.Points)
                    {
                        stylusCollection.Add(new StylusPoint(p.X, p.Y));
                    }                

                    var stroke = new Stroke(stylusCollection);
                    stroke.DrawingAttributes.IgnorePressure = true;
                    stroke.DrawingAttributes.Width = curWidth;
                    stroke.DrawingAttributes.Height = curWidth;
                    stroke.DrawingAttributes.Color = curColor;
                    inkMain.Children.Remove(curPolyline);   
                    inkMain.Strokes.Add(stroke);
                    isPointA = true;
                }
            }
        }

        /// <summary>
        /// Marks the active tool button through IsDefault and unmarks the previous one; sender must
        /// be a Button. A non-null oldButton also tells bDraw_Click that a tool has been picked.
        /// </summary>
        void setButtonPressed(Object sender)
        {
            if (oldButton != null)
                oldButton.IsDefault = false;
            var curBtn = sender as Button;
            curBtn.IsDefault = true;
            oldButton = curBtn;
        }

        private void btnPen_Click(object sender, RoutedEventArgs e)
        {
            inkMain.EditingMode = InkCanvasEditingMode.Ink;
            paintMode = PAINT_TOOLS.PEN;
            setButtonPressed(sender);
        }

        private void btnLine_Click(object sender, RoutedEventArgs e)
        {
            // Shape tools set the editing mode to None so the InkCanvas draws no freehand ink
            // while the click handlers build the shape; resetting isPointA abandons any
            // half-finished shape.
            inkMain.EditingMode = InkCanvasEditingMode.None;
            paintMode = PAINT_TOOLS.LINE;
            curLine.Clear();
            curLineXaml.X1 = 0;
            curLineXaml.X2 = 0;
            curLineXaml.Visibility = Visibility.Visible;
            isPointA = true;
            setButtonPressed(sender);
        }

        private void btnCircle_Click(object sender, RoutedEventArgs e)
        {
            inkMain.EditingMode = InkCanvasEditingMode.None;
            paintMode = PAINT_TOOLS.CIRCLE;
            isPointA = true;
            setButtonPressed(sender);
        }

        private void btnRect_Click(object sender, RoutedEventArgs e)
        {
            inkMain.EditingMode = InkCanvasEditingMode.None;
            paintMode = PAINT_TOOLS.RECTANGLE;
            isPointA = true;
            setButtonPressed(sender);
        }

        private void btnArrow_Click(object sender, RoutedEventArgs e)
        {
            inkMain.EditingMode = InkCanvasEditingMode.None;
            paintMode = PAINT_TOOLS.ARROW;
            isPointA = true;
            setButtonPressed(sender);
        }

        private void btnErase_Click(object sender, RoutedEventArgs e)
        {
            // The eraser is a square as wide as the current width, and EraseByPoint removes only
            // the parts of strokes it touches.
            inkMain.EraserShape = new RectangleStylusShape(curWidth, curWidth);
            inkMain.EditingMode = InkCanvasEditingMode.EraseByPoint;
            paintMode = PAINT_TOOLS.ERASER;
            setButtonPressed(sender);
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the ink on the canvas; ink saved for other slides sits in inkValues as
            // separate copies and is not affected.
            inkMain.Strokes.Clear();
        }

        private void ColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            // Committed shapes use curColor and pen strokes use the default attributes, so both
            // are updated along with the preview brush.
            curBrush = new SolidColorBrush(e.NewValue);
            curColor = e.NewValue;
            lineWidthLine.Stroke = curBrush;
            inkMain.DefaultDrawingAttributes.Color = e.NewValue;
        }

        /// <summary>
        /// Toggles the drawing panel. Hiding it turns editing off and remembers the tool. Showing
        /// it picks the pen when no tool button was ever pressed, then re-applies the editing mode
        /// that matches the saved tool.
        /// </summary>
        private void bDraw_Click(object sender, RoutedEventArgs e)
        {
            if (paintGrid.Visibility == Visibility.Visible)
            {
                inkMain.EditingMode = InkCanvasEditingMode.None;
                paintGrid.Visibility = Visibility.Hidden;
                paintModeSaved = paintMode;
                paintMode = PAINT_TOOLS.NOTHING;

            }
            else
            {
                paintGrid.Visibility = Visibility.Visible;
                if (oldButton == null)
                    btnPen_Click(btnPen, null);
                // paintModeSaved starts as PEN, so the first opening draws with the pen.
                paintMode = paintModeSaved; 
                    switch (paintMode)
                    {
                        case PAINT_TOOLS.ERASER:
                            inkMain.EditingMode = InkCanvasEditingMode.EraseByPoint;
                            
                            break;
                        case PAINT_TOOLS.PEN:
                            inkMain.EditingMode = InkCanvasEditingMode.Ink;
                            
                            break;
                        case PAINT_TOOLS.LINE: case PAINT_TOOLS.CIRCLE: case PAINT_TOOLS.RECTANGLE: case PAINT_TOOLS.ARROW:
                            inkMain.EditingMode = InkCanvasEditingMode.None;
                            
                            break;
                    }
                
            }
        }

        /// <summary>
        /// Adds the strokes saved for the current slide to the canvas, which storeCurrentInk left
        /// empty; a slide without saved ink stays blank.
        /// </summary>
        void restoreCurrentInk()
        {
            var slide = slidesClasses[GlobalVars.curSlideIndex];
            if (inkValues.ContainsKey(slide))
            {
                inkMain.Strokes.Add(inkValues[slide]);
            }
        }

        /// <summary>
        /// Saves a copy of the canvas strokes for the current slide, or drops the slide's entry
        /// when the canvas is empty, and then clears the canvas. The copy keeps the Clear below and
        /// later drawing from changing the saved ink.
        /// </summary>
        void storeCurrentInk()
        {
            var slide = slidesClasses[GlobalVars.curSlideIndex];
            if (inkMain.Strokes.Count > 0)
            {
                StrokeCollection saveStrokes = inkMain.Strokes.Clone();
                if (inkValues.ContainsKey(slide))
                {
                    inkValues[slide] = saveStrokes;
                }
                else
                {
                    inkValues.Add(slide, saveStrokes);
                }
            }
            else
            {
                if (inkValues.ContainsKey(slide))
                {
                    inkValues.Remove(slide);
                }
            }
            inkMain.Strokes.Clear();
        }

        private void Element_MediaOpened(object sender, EventArgs e)
        {
            // NaturalDuration is known once the media has opened, so the slider range in
            // milliseconds is set here and seeking is enabled; a 90 second clip gives a Maximum of
            // 90000.
            timelineSlider.Maximum = myMediaElement.NaturalDuration.TimeSpan.TotalMilliseconds;
            timelineSlider.IsEnabled = true;
        }

        private void MediaTimeChanged(object sender, EventArgs e)
        {
            // Keeps the seek slider in step with playback, in milliseconds.
            timelineSlider.Value = myMediaElement.Position.TotalMilliseconds;
        }

        void showVideo()
        {

        }

        void hideVideo()
        {

        }

        /// <summary>
        /// A slider change caused by playback barely differs from the player position, so only a
        /// jump of over 100 ms, such as a user drag, seeks the storyboard. Moving the slider to
        /// 12000 while the player is at 5000 seeks to 12 s, while a playback update to 5000 at
        /// position 5000 does not.
        /// </summary>
        private void timelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int curPos = (int)timelineSlider.Value;
            int playerPos = (int)myMediaElement.Position.TotalMilliseconds;

            if (Math.Abs(curPos - playerPos) > 100)
            {
                TimeSpan ts =new TimeSpan(0, 0, 0, 0, curPos);
                curSb.Seek(ts, TimeSeekOrigin.BeginTime);
            }
        }

        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is passed straight to the media element's volume.
            myMediaElement.Volume = e.NewValue;
        }

        void stopVideoIfNeed()
        {
            // curSb is null until a video slide has set up its storyboard.
            if (curSb != null)
                curSb.Stop();
        }

        bool isInterMode() {
            if (gridInteractive.Visibility == Visibility.Visible)
                return true;
            return false;
        }

        /// <summary>
        /// Each placed answer image carries its InterAnswer and its target rectangle, and the
        /// answer's position in the slide's answer list must equal the question's answer index. The
        /// first mismatch ends the loop. Placed answers are then removed, Check is disabled, and a
        /// good or bad image appears over a grey overlay that the next click or key dismisses.
        /// </summary>
        private void bCheck_Click(object sender, RoutedEventArgs e)
        {
            bool allCorrect = true;
            foreach(var answImg in answers){
                var answer = (answImg.Tag as Tuple<object, object>).Item1 as InterAnswer;
                var rect = (answImg.Tag as Tuple<object, object>).Item2 as Rectangle;
                var question = rect.Tag as InterQuestion;
                var answerIdx = slidesClasses[GlobalVars.curSlideIndex].inter.answers.IndexOf(answer);
                if (answerIdx != question.answer)
                {
                    allCorrect = false;
                    break;
                }
            }
            clearAnswers();
            bCheck.IsEnabled = false;
            gridGrayOut.Visibility = Visibility.Visible;
            if (allCorrect)
            {
                imgFinal.Source = new BitmapImage(new Uri("/SchoolSlider;component/Images/good.png", UriKind.Relative));
            }
            else
            {
                imgFinal.Source = new BitmapImage(new Uri("/SchoolSlider;component/Images/bad.png", UriKind.Relative));
            }
            gridFinal.Visibility = Visibility.Visible;
            {
                var sb = new Storyboard();
                {
                    // The result panel widens from 1 to 60% of the image area over 0.7 s; with an
                    // area 1000 wide it ends at 600.
                    var animX = new DoubleAnimation
                    {
                        From = 1,
                        To = gridImageMain.ActualWidth * 0.6,
                        Duration = new Duration(TimeSpan.FromSeconds(0.7))
                    };
                    Storyboard.SetTarget(animX, gridFinal);
                    Storyboard.SetTargetProperty(animX, new PropertyPath(WidthProperty));
                    sb.Children.Add(animX);
                    sb.Begin();
                }
            }
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse drag starts from the answer's list image, whose DataContext is its
            // InterAnswer, the same kind of tag that the keyboard path passes.
            var img = e.Source as Image;
            StartImageDragging(img.Source, img.DataContext);
        }

        private void StartImageDragging(ImageSource img, object tag)
        {
            // The dragged image and its answer are kept on imgDragged; the border only appears on
            // the first dragTo.
            imgDragged.Source = img;
            imgDragged.Tag = tag;
            isDragMode = true;
        }

        private void SlideEffectGrid_OnMouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// A click while the result overlay is shown only dismisses it. Otherwise, when the dragged
        /// border overlaps a question rectangle, the full answer image is placed exactly over that
        /// rectangle and the question is marked answered. The drag ends whether or not anything was
        /// hit.
        /// </summary>
        private void GridMain_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (gridGrayOut.Visibility == Visibility.Visible)
            {
                gridGrayOut.Visibility = Visibility.Hidden;
                gridFinal.Visibility = Visibility.Hidden;
                return;
            }
            if (isDragMode)
            {
                var rect = findRectIntersect();
                if(rect!=null)
                {
                    var img = new Image();
                    var inter=imgDragged.Tag as InterAnswer;
                    // The answer's full image bytes, not the list thumbnail, are decoded for the
                    // placed copy.
                    img.Source = Utils.imageFromBytes(inter.fullImgBin);
                    img.Margin = borderDragged.Margin;
                    img.Stretch = Stretch.Fill;
                    var q = rect.Tag as InterQuestion;
                    setupBounds(img, q.position.X, q.position.Y,
                            q.position.X + q.position.Width, q.position.Y + q.position.Height, image2);
                    // A rectangle holds at most one answer: any image already placed on it is
                    // removed before the new one is added.
                    var replacedImage = answers.FirstOrDefault(ans => (ans.Tag as Tuple<object, object>).Item2 == rect);
                    if (replacedImage != null)
                    {
                        scaleEffectGrid.Children.Remove(replacedImage);
                        answers.Remove(replacedImage);
                    }
                    answers.Add(img);
                    img.Tag = new Tuple<object, object>(imgDragged.Tag, rect);
                    scaleEffectGrid.Children.Add(img);
                    // The flag at the rectangle's index in rects marks that question as answered.
                    questionAnswers[rects.IndexOf(rect)] = true;
                    if (lastRect != null)
                    {
                        lastRect.Stroke = Brushes.Blue;
                        lastRect = rect;
                    }
                }
                cancelCurrentDrag();
            }
        }

        private void cancelCurrentDrag()
        {
            if (isDragMode)
            {
                var allAnswered = true;
                // Check is enabled once every flag is true; with no questions the empty list also
                // leaves allAnswered true.
                questionAnswers.ForEach(qa => allAnswered &= qa);
                if (allAnswered)
                {
                    bCheck.IsEnabled = true;
                }
                isDragMode = false;
                borderDragged.Visibility = Visibility.Hidden;
                if (lastRect != null)
                {
                    lastRect.Stroke = Brushes.Blue;
                    lastRect = null;
                }
            }
        }

        private void ScaleEffectGrid_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            
        }

        private Rectangle findRectIntersect()
        {
            // The border and each question rectangle are compared in gridMain coordinates. The
            // first rectangle in rects order that overlaps wins, and null means nothing overlaps.
            var trans = borderDragged.TransformToVisual(gridMain);
            var rectA = trans.TransformBounds(new Rect { X = 0, Y = 0, Width = borderDragged.ActualWidth, Height = borderDragged.ActualHeight });
            var rectB = rects.FirstOrDefault(r =>
            {
                var trans1 = r.TransformToVisual(gridMain);
                var boundsB = trans1.TransformBounds(new Rect { X = 0, Y = 0, Width = r.ActualWidth, Height = r.ActualHeight });
                return boundsB.IntersectsWith(rectA);
            });
            return rectB;
        }

        private void GridMain_OnMouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(gridMain);
            // Mouse moves are ignored during a keyboard drag so the pointer cannot pull the answer
            // away from the keys.
            if(!isKeyboardMode)
                dragTo(pos);
            
        }

        private void dragTo(Point position)
        {
            // Only while a drag is active does this move the border and highlight the question
            // rectangle under it green, together with the border; the previously highlighted
            // rectangle goes back to blue.
            if (isDragMode)
            {
                if (borderDragged.Visibility != Visibility.Visible)
                {
                    borderDragged.Visibility = Visibility.Visible;
                    borderDragged.HorizontalAlignment = HorizontalAlignment.Left;
                    borderDragged.VerticalAlignment = VerticalAlignment.Top;
                }
                borderDragged.Margin = new Thickness(position.X - gridInteractive.ActualWidth, position.Y, 0, 0);
                // UpdateLayout applies the new margin at once, so findRectIntersect measures the
                // border at its new position.
                borderDragged.UpdateLayout();
                var rect = findRectIntersect();
                if (lastRect != rect)
                {
                    if (lastRect != null)
                    {
                        lastRect.Stroke = Brushes.Blue;
                    }
                    lastRect = rect;
                }
                if (rect == null)
                { borderDragged.BorderBrush = Brushes.Blue; }
                else
                {
                    borderDragged.BorderBrush = Brushes.LawnGreen;
                    rect.Stroke = Brushes.LawnGreen;
                    lastRect = rect;
                }
            }
        }

        private void B_Stop_OnClick(object sender, RoutedEventArgs e)
        {
            if (curSb != null)
            {
                // After Stop, isPausedVideo false makes the next Play call Begin, which restarts
                // from the start.
                curSb.Stop();
                isPausedVideo = false;
                b_Pause.Visibility = Visibility.Hidden;
                b_Play.Visibility = Visibility.Visible;
            }
        }

        private void B_Pause_OnClick(object sender, RoutedEventArgs e)
        {
            if (curSb != null)
            {
                // Pausing records the state so the next Play resumes instead of restarting.
                isPausedVideo = true;
                curSb.Pause();
                b_Pause.Visibility = Visibility.Hidden;
                b_Play.Visibility = Visibility.Visible;
            }
        }

        private void B_Play_OnClick(object sender, RoutedEventArgs e)
        {
            if (curSb != null)
            {
                // Play resumes a paused storyboard and otherwise begins it from the start.
                if (isPausedVideo)
                {
                    curSb.Resume();
                }
                else
                {
                    curSb.Begin();
                }
                isPausedVideo = false;
                b_Pause.Visibility = Visibility.Visible;
                b_Play.Visibility = Visibility.Hidden;
            }
        }

        private void BReset_OnClick(object sender, RoutedEventArgs e)
        {
            // Reset removes the placed answers and clears every flag but keeps the question
            // rectangles, so answers can be placed again.
            if (answers.Count > 0)
                clearAnswers();
        }
    }
}
