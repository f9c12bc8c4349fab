/*
 * The message body of the bubble rows (MessageBubbleRowHost's TxtMessageBody) and of the sub-thread
 * drawer. It is the selectable rich text the app already has under another name: TextContent,
 * HitTestLinkUrlAt, StatusToastRequested and ISelectableMessageText all come from
 * ColorEmojiSelectableText, which MainWindow also looks for under the name TxtMessageBody.
 */
namespace EVTAREL.Discuss.Controls;

public class TelegramMessageTextView : ColorEmojiSelectableText
{
}
