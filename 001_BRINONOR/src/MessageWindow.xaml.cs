/*
 * A borderless dialog reused for messages, errors, yes/no questions and progress. Static helpers
 * build a window, set the title and text, choose which of the progress bar, details line and
 * buttons show, then run it modally. The OK and Cancel buttons set the dialog result that
 * ShowDialog returns, and exceptions inside the helpers are swallowed. The window fades its
 * opacity whenever its visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BRINONOR.I18N;
using System.Windows.Media.Animation;

namespace BRINONOR
{
	public partial class MessageWindow : Window
	{
		void  Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// The window has no system border, so dragging the title label moves it instead of a
			// title bar.
			this.DragMove();
		}

		public MessageWindow(){InitializeComponent();}

		/// <summary>
		/// Sets both the window title seen by the system and the label drawn in place of a title
		/// bar.
		/// </summary>
		public void SetTitle(string title)
		{
			this.Title=title;
			labelTitle.Content=title;
		}

		public bool PositiveButtonVisible
		{
			// Reads IsVisible, so this is false before the window is shown even when the button is
			// set visible.
			get{return buttonOk.IsVisible;}
			set{buttonOk.Visibility = value ?Visibility.Visible : Visibility.Collapsed;}
		}
		public string PositiveButtonText
		{
			get{return buttonOk.Content.ToString();}
			set{buttonOk.Content=value;}
		}
		public string NegativeButtonText
		{
			get{return buttonCancel.Content.ToString();}
			set{buttonCancel.Content=value;}
		}
		public bool NegativeButtonVisible
		{
			get{return buttonCancel.IsVisible;}
			set{buttonCancel.Visibility = value ?Visibility.Visible : Visibility.Collapsed;}
		}
		public long Value
		{
			get{return progressControl.Value;}
			set
			{
				progressControl.Value=value;
			}
		}
		public long MaxValue
		{
			get{return progressControl.MaxValue;}
			set
			{
				progressControl.MaxValue=value;
			}
		}

		public string Details
		{
			get{return textDetails.Text.ToString();}
			set{textDetails.Text=value;}
		}

		public static void Show(Window owner,string title,string msg)
		{
			try
			{
				MessageWindow window=new MessageWindow();
				window.Owner=owner;
				window.SetTitle(title);
				window.textMessage.Text=msg;
				// Hides only the bar itself; its container and the details line stay in the
				// layout.
				window.progressControl.Visibility=Visibility.Collapsed;
				window.ShowDialog();
			}
			catch (Exception)
			{
			}
		}


		public static void ShowError(Window owner,string title,string msg)
		{
			try
			{
				MessageWindow window=new MessageWindow();
				window.Owner=owner;
				window.SetTitle(title);
				window.textMessage.Text=msg;
				window.viewProgressControl.Visibility=Visibility.Collapsed;
				window.textDetails.Visibility=Visibility.Collapsed;
				window.NegativeButtonText="";
				window.NegativeButtonVisible=false;
				window.PositiveButtonText=BMEXI18N.ok;

				// With no owner there is nothing to center over, so the window centers on screen
				// and stays on top.
				if (owner==null)
				{
					window.WindowStartupLocation=WindowStartupLocation.CenterScreen;
					window.Topmost=true;

				}
				window.ShowDialog();
			}
			catch (Exception)
			{
			}
		}

		public static void ShowProgress(Window owner, string title,string msg)
		{
			try
			{
				MessageWindow window=new MessageWindow();
				window.SetupProgress(owner,title,msg);
				window.ShowDialog();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Runs the action on a separate thread once the window is loaded, and closes the window
		/// through its dispatcher when the action returns.
		/// </summary>
		public static void ShowProgress(Window owner,string title,string msg,Action action)
		{
			try
			{
				MessageWindow window=new MessageWindow();
				window.SetupProgress(owner,title,msg);
				window.Loaded+=(sender,e)=>new System.Threading.Thread(()=>
				{
					action();
					window.Dispatcher.Invoke(new Action(window.Close));
				}).Start();
				window.ShowDialog();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Sets owner, title and message but leaves the progress bar and both buttons visible;
		/// subclasses hide the buttons themselves.
		/// </summary>
		protected void SetupProgress(Window owner, string title,string msg)
		{
			this.Owner=owner;
			this.SetTitle(title);
			this.textMessage.Text=msg;
		}

		public static bool? ShowQuestion(Window owner,string title,string msg)
		{
			return ShowQuestion(owner,title,msg,BMEXI18N.no,BMEXI18N.yes);
		}
		public static bool?  ShowQuestion(Window owner,string title,string msg,string negativeText,string positiveText)
		{
			try
			{
				MessageWindow window=new MessageWindow();
				window.Owner=owner;
				window.SetTitle(title);
				window.textMessage.Text=msg;

				window.viewProgressControl.Visibility=Visibility.Collapsed;
				window.textDetails.Visibility=Visibility.Collapsed;
				window.NegativeButtonText=negativeText;
				window.PositiveButtonText=positiveText;
				// A shorter window fits the question because the progress and details rows are
				// collapsed.
				window.Height=150;
				return window.ShowDialog();
			}
			catch (Exception)
			{
				// A failure to show the dialog is treated as a no answer.
				return false;
			}
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			// This value is what ShowDialog returns to callers such as ShowQuestion.
			this.DialogResult=true;
			this.Close();
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult=false;
			this.Close();
		}

		void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			bool show = (bool) e.NewValue;
			bool oldShow = (bool)e.OldValue;
			
			if (show==oldShow)
				return;

			// Fades over two seconds; an acceleration ratio of 1 makes the change start slowly and
			// speed up toward the end.
			DoubleAnimation anim = new DoubleAnimation();
			anim.Duration = new Duration(new TimeSpan(0,0,0,2));
			anim.AccelerationRatio = 1;

			if (show)
			{
				anim.From = 0;
				anim.To = 100;
			}
			else
			{
				anim.From = 100;
				anim.To = 0;
			}
			this.BeginAnimation(Window.OpacityProperty,anim);
		}
	}
}
