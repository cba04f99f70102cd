/*
 * Turns a yes/no prompt into an awaitable answer. The Yes and No commands complete Result with
 * true or false, then raise ActionCompleted so the prompt can be closed.
 */
using System;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.ViewModels
{
	public class ToastYesNoViewModel : BaseViewModel
	{
		public String Message { get; private set; }

		/// <summary>
		/// There is one source per instance, and the first answer completes it.
		/// </summary>
		readonly TaskCompletionSource<bool> source;

		public ToastYesNoViewModel(String message){
			Message = message;
			source = new TaskCompletionSource<bool>();

			this.AnswerYes = new DelegateCommand(
				p => Complete(true),
				new LogPackage("Yes", Log)
			);

			this.AnswerNo = new DelegateCommand(
				p => Complete(false),
				new LogPackage("No", Log)
			);
		}

		public Task<bool> Result{
			get
			{
				return source.Task;
			}
		}  
	
		/// <summary>
		/// SetResult throws if the task is already completed, so a second answer on the same
		/// instance throws before ActionCompleted is raised again.
		/// </summary>
		protected virtual void Complete(bool result){
			source.SetResult(result);
			OnActionCompleted();
		}

		public DelegateCommand AnswerYes { get; private set; }

		public DelegateCommand AnswerNo { get; private set; }

		public event EventHandler ActionCompleted;

		protected virtual void OnActionCompleted()
		{
			var handler = this.ActionCompleted;
			var args = EventArgs.Empty;
			if(handler != null)
			{
				handler(this, args);
			}
		}

	}
}
