/*
 * Models a dialog question with an accept response and a cancel response, where each response
 * pairs a button label with an action. An action can jump to another question, return a fixed
 * result string, or pass an event to the QuestionSet, and each action hands back a result string
 * asynchronously. The factory methods build a Response with the matching action. KnownResults
 * holds two reserved result strings for accept and cancel.
 */
using MireVel.Models;
using MireVel.Pages;
using MireVel.ViewModels;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace MireVel.ViewModels;

public class Question
{
    public static class KnownResults
    {
        public const string Accept = "_ACCEPT_";
        public const string Cancel = "_CANCEL_";
    }

    public string Id { get; set; }

    public string Title { get; set; }

    public string Message { get; set; }

    public Response Accept { get; set; }

    public Response Cancel { get; set; }

    public interface IAction
    {
        Task<string> ProcessAsync<TVm>(TVm vm, QuestionSet<TVm> questions) where TVm : VmBase;
    }

    public class GoToQuestionAction : IAction
    {
        public string QuestionId { get; set; }

        /// <summary>
        /// Hands control back to the QuestionSet, which supplies the result of the question it goes
        /// to.
        /// </summary>
        public Task<string> ProcessAsync<TVm>(TVm vm, QuestionSet<TVm> questions) where TVm : VmBase => questions.GoToQuestionAsync(vm, QuestionId);
    }

    public class ReturnResultAction : IAction
    {
        public string Result { get; set; }

        /// <summary>
        /// Completes at once with the stored string and does not touch the view model.
        /// </summary>
        public Task<string> ProcessAsync<TVm>(TVm vm, QuestionSet<TVm> questions) where TVm : VmBase => Task.FromResult(Result);
    }

    public class HandleEventAction : IAction
    {
        public string Event { get; set; }

        /// <summary>
        /// The event is forwarded with a null third argument.
        /// </summary>
        public Task<string> ProcessAsync<TVm>(TVm vm, QuestionSet<TVm> questions) where TVm : VmBase => questions.HandleEventAsync(vm, Event, null);
    }

    public class Response
    {
        public string Label { get; set; }

        public IAction Action { get; set; }
    }

    /// <summary>
    /// Builds a response that moves to the question with the given id.
    /// </summary>
    public static Response CreateGoToQuestionResponse(string label, string questionId) => new()
    {
        Label = label,
        Action = new GoToQuestionAction() { QuestionId = questionId }
    };

    public static Response CreateReturnResultResponse(string label, string result) => new()
    {
        Label = label,
        Action = new ReturnResultAction() { Result = result }
    };

    public static Response CreateHandleEventResponse(string label, string @event) => new()
    {
        Label = label,
        Action = new HandleEventAction() { Event = @event }
    };
}
