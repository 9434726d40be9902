/*
 * Runs a flow of alert questions keyed by id. GoToQuestionAsync shows one question on the view
 * model and passes this same set to the chosen action, so an action can lead on to another
 * question or event. HandleEventAsync maps an event to an action through the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MireVel.ViewModels;

public class QuestionSet<TVm> where TVm : VmBase
{
	private readonly Dictionary<string, Question> _questionsById;
	private readonly Func<TVm, string, object, Question.IAction?> _getActionForEvent;

	public QuestionSet(
		IEnumerable<Question> questions,
		Func<TVm, string, object, Question.IAction?> getActionForEvent)
	{
		// Duplicate ids make ToDictionary throw here, so each question id must be unique.
		_questionsById = questions.ToDictionary(_ => { return _.Id; }, _ => { return _; });
		_getActionForEvent = getActionForEvent;
	}
	
	public async Task<string> GoToQuestionAsync(TVm vm, string questionId)
	{
		// An unknown id throws KeyNotFoundException from the indexer.
		var question = _questionsById[questionId];

		// With no Cancel option, only the accept button is shown, and the accept action runs once
		// the alert is dismissed.
		if (question.Cancel == null)
		{
			await vm.DisplayAlertAsync(
				question.Title,
				question.Message,
				question.Accept.Label ?? "_ACCEPT_");
			
			return await question.Accept.Action.ProcessAsync(vm, this);
		}
		
		var accepted = await vm.DisplayAlertAsync(
			question.Title,
			question.Message,
			question.Accept.Label ?? "_ACCEPT_",
			question.Cancel.Label ?? "_CANCEL_");

		return await (accepted
				? question.Accept.Action
				: question.Cancel.Action)
			.ProcessAsync(vm, this);
	}
	
	public Task<string> HandleEventAsync(TVm vm, string @event, object arg = null)
	{
		var action = _getActionForEvent(vm, @event, arg);
		if (action == null) throw new ApplicationException($"Failed to get action for event '{@event}'");
		return action.ProcessAsync(vm, this);
	}
}
