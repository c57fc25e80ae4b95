/*
 * Base frame that plays an out-animation before each page change. The first Navigating for a URI
 * is cancelled and queued, hit testing is switched off, and the subclass's AnimationOut starts.
 * When AnimationOutComplete() runs, hit testing comes back, the queued URI is marked as allowed,
 * and the abstract overload receives the original arguments. A later Navigating to that URI finds
 * the mark, removes it and goes through. Refreshes, the first page and templates without
 * PART_FrameCP skip the animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace BRINONOR.Controls
{
    public abstract class NavigationEffectFrame : Frame
    {
        protected ContentPresenter ContentPresenter { get; private set; }

        private readonly HashSet<Uri> allowedUris = new HashSet<Uri>();
        private readonly Queue<NavigatingCancelEventArgs> navArgs = new Queue<NavigatingCancelEventArgs>();

        public NavigationEffectFrame()
        {
            Navigating += NavigationEffectFrame_Navigating;
            Navigated += NavigationEffectFrame_Navigated;
        }

        private void NavigationEffectFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (Content == null)
            {
                return;
            }

            if (ContentPresenter == null)
            {
                return;
            }

            if (e.NavigationMode == NavigationMode.Refresh)
            {
                return;
            }

            if (!allowedUris.Contains(e.Uri))
            {
                e.Cancel = true;
                navArgs.Enqueue(e);
                IsHitTestVisible = ContentPresenter.IsHitTestVisible = false;
                AnimationOut(e);
            }
            else
            {
                allowedUris.Remove(e.Uri);
            }
        }

        private void NavigationEffectFrame_Navigated(object sender, NavigationEventArgs e)
        {
            AnimationOutComplete();
        }

        protected abstract void AnimationOut(NavigatingCancelEventArgs e);
        protected abstract void AnimationOutComplete(NavigatingCancelEventArgs e);

        public override void OnApplyTemplate()
        {
            ContentPresenter = GetTemplateChild("PART_FrameCP") as ContentPresenter;
            base.OnApplyTemplate();
        }

        protected void AnimationOutComplete()
        {
            // This also runs after every Navigated; there, an empty queue makes it return without
            // effect.
            if (ContentPresenter == null || navArgs.Count == 0)
            {
                return;
            }

            IsHitTestVisible = ContentPresenter.IsHitTestVisible = true;
            var nav = navArgs.Dequeue();
            allowedUris.Add(nav.Uri);
            AnimationOutComplete(nav);
        }
    }
}
