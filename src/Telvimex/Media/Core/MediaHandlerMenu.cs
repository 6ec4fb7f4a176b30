using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Telvimex.Media.Core
{
    /// <summary>A menu of a media handler, shown by the media control.</summary>
    public class MediaHandlerMenu
    {
        public List<MediaHandlerMenuItem> Items { get; } = new List<MediaHandlerMenuItem>();
        /// <summary>Raised by ClickItem, with the clicked item as sender.</summary>
        public event TypedEventHandler<MediaHandlerMenuItem, MediaHandlerMenuItemClickedArgs> ItemClicked;

        /// <summary>Raises ItemClicked, waits for every deferral taken, and returns whether the click was handled.</summary>
        public async Task<bool> ClickItem(MediaHandlerMenuItem item)
        {
            var args = new MediaHandlerMenuItemClickedArgs();
            ItemClicked?.Invoke(item, args);
            await args.DeferralsCompleted();
            return args.Handled;
        }
    }

    public class MediaHandlerMenuItem
    {
        public string Text { get; set; }
        public object Tag { get; set; }
        public bool IsSmallIcon { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool Selected { get; set; }
    }

    public class MediaHandlerMenuItemClickedArgs
    {
        private readonly List<Task> deferrals = new List<Task>();

        public bool Handled { get; set; }

        /// <summary>Delays ClickItem's result until the deferral is completed.</summary>
        public Deferral GetDeferral()
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (deferrals)
            {
                deferrals.Add(done.Task);
            }
            return new Deferral(() => done.TrySetResult(true));
        }

        internal Task DeferralsCompleted()
        {
            lock (deferrals)
            {
                return Task.WhenAll(deferrals.ToArray());
            }
        }
    }
}
