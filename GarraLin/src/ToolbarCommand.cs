/*
 * Wraps an async action in a Xamarin.Forms Command whose can-execute state follows Active and
 * whose exceptions go to the main page's error handler. With lockEnabling, the command disables
 * itself while the action runs and re-enables afterwards, even after a failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Forms;

namespace GarraLin
{
	public class ToolbarCommand
	{
		private MainPage mainPage;
		private Command command;
		/// <summary>
		/// Starts false, so the command cannot run until Active is first set to true.
		/// </summary>
		private bool isActive = false;
		private bool execute = false;

		public ToolbarCommand(MainPage mainPage, bool lockEnabling, Func<Task> ac)
		{
			this.mainPage = mainPage;
			try { 
				command = new Command(
					async () =>
					    {
					        try {
								if (lockEnabling) Active = false;
								await ac();
							} catch (Exception e)
							{
                                mainPage.ErrorOccured(e);
							} finally {
								if (lockEnabling) Active = true;
							}
						},
					() =>
					    {
							return Active;
						}
				);
			} catch (Exception e) {
                mainPage.ErrorOccured(e);
			}
		}

		public ICommand Command { get { return command; } }

		public bool Active { 
			get { return isActive; }
			set
			{
				try { 
					if (isActive != value) {
						isActive = value;
						// Raised only on an actual change, so bound controls re-query Active.
						command.ChangeCanExecute();
					}
				} catch (Exception e)
				{
                    mainPage.ErrorOccured(e);
				}
			}
		}

		public bool Execute { 
			get { return execute; }
			set { execute = value; }
		}
	}
}
