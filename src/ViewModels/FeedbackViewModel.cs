/*
 * Collects a contact type, a contact value and a message, validates them, and posts them with
 * fixed fields through UrlHelp.PostAsync. Key and Cont are checked against their Required
 * attributes through SetValidateAttribute. A new form shows no errors until SubmitAsync forces
 * validation. The owner sets CloseAction, which both CloseCmd and a finished submit invoke.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Threading.Tasks;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using GifClient.Util;
using System;


namespace GifClient.ViewModels
{
    public class FeedbackViewModel : ViewModelBase
    {

        public Action CloseAction { get; set; }


        private ReactiveCommand closeCmd;
        /// <summary>
        /// Created on first access and registered in Disposables, so it is disposed with the view
        /// model.
        /// </summary>
        public ReactiveCommand CloseCmd => closeCmd ??= new ReactiveCommand().WithSubscribe(() =>
        {
            this.CloseAction?.Invoke();
        }).AddTo(this.Disposables);


        public FeedbackViewModel()
        {
            this.KeyTypes = new List<string>
            {
                "QQ",
                "微信",
                "电话"
            };
            // Defaults the contact type to the third entry of KeyTypes.
            this.KeyType = new ReactiveProperty<string>("电话");
            // IgnoreInitialValidationError keeps the empty starting value from showing an error
            // before the user edits the field.
            this.Key = new ReactiveProperty<string>(mode: ReactivePropertyMode.IgnoreInitialValidationError).SetValidateAttribute(() => this.Key);
            this.Cont = new ReactiveProperty<string>(mode: ReactivePropertyMode.IgnoreInitialValidationError).SetValidateAttribute(() => Cont);

            this.SubmitCmd = new AsyncReactiveCommand().WithSubscribe(SubmitAsync).AddTo(this.Disposables);
        }

        public AsyncReactiveCommand SubmitCmd { get; }

        async Task SubmitAsync()
        {
            // Untouched fields are never validated, so both are forced here before HasErrors is
            // read.
            this.Key.ForceValidate();
            this.Cont.ForceValidate();
            if (this.Key.HasErrors || this.Cont.HasErrors)
            {
                return;
            }
            // The type and value are joined with a colon, so type "A" and value "123" are sent as
            // "A:123".
            var parameter = new Dictionary<string, string>
            {
                { "key", $"{KeyType.Value}:{Key.Value}" },
                { "content", Cont.Value },
                { "class", "System" },
                { "type", "feedback" },
                { "token", "YOUR_FEEDBACK_TOKEN" },
                { "soft_type",UrlHelp.SoftType},
                { "user_id",UserConfig.Instance.Uid},
                { "version",Config.Instance.Version },
            };
            await UrlHelp.PostAsync(UrlHelp.BaseUrl, parameter);
            // Runs after the post is awaited, whatever the response. If PostAsync throws, the
            // exception propagates and the window stays open.
            this.CloseAction?.Invoke();
        }

        public List<string> KeyTypes { get; }

        [Required(ErrorMessage = "必填")]
        public ReactiveProperty<string> KeyType { get; }

        [Required(ErrorMessage = "必填")]
        public ReactiveProperty<string> Key { get; }

        [Required(ErrorMessage = "必填")]
        public ReactiveProperty<string> Cont { get; }


    }
}
