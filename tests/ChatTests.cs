/*
 * Checks the chat patches: typed Arabic is shaped on the input field's display label, and Latin
 * text gives that label its old look back. Received lines keep the speaker prefix, while the body
 * is shaped and wrapped in white bold tags. Each test builds its chat through Chat, so the plug-in
 * finds the new controls when the scene loads.
 */
using TMPro;
using UnityEngine;
using Xunit;

public sealed class ChatTests : Tests
{
    public ChatTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Builds a chat controller with an input field, whose display label is named Typed, and an
    /// output label. The local is only set inside the build action, so the result relies on that
    /// action having run by the time LoadScene returns.
    /// </summary>
    private static ChatController Chat()
    {
        ChatController chat = null;
        LoadScene(() =>
        {
            chat = new GameObject("Chat", typeof(RectTransform), typeof(ChatController)).GetComponent<ChatController>();
            chat.ChatInputField = new GameObject("ChatInputField", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            chat.ChatInputField.transform.SetParent(chat.transform, false);
            chat.ChatInputField.textComponent = Label(chat.ChatInputField.transform, "", "Typed");
            chat.ChatDisplayOutput = Label(chat.transform, "", "Output");
        });
        return chat;
    }

    [Fact]
    public void TypedArabicIsShapedInTheArabicFontAndLatinGetsItsLookBack()
    {
        ChatController chat = Chat();
        TMP_InputField input = chat.ChatInputField;
        Assert.Equal("arial", input.fontAsset.name);
        input.text = "مرحبا";
        Assert.Equal(Shaped("مرحبا"), input.textComponent.text);
        Assert.Equal("arial", input.textComponent.font.name);
        // Right-to-left stays off while the label holds the shaped string.
        Assert.False(input.textComponent.isRightToLeftText);
        input.text = "Save";
        Assert.Equal("Save", input.textComponent.text);
        // Latin text restores the label's own font, which Label leaves null.
        Assert.Null(input.textComponent.font);
    }

    [Fact]
    public void ReceivedArabicKeepsTheSpeakerAndShowsTheBodyInWhiteBold()
    {
        Arabic(true);
        ChatController chat = Chat();
        chat.AddToChatOutput("<color=red>Ali:</color> مرحبا");
        Assert.Equal("<color=red>Ali:</color> <color=#FFFFFFFF><b>" + Shaped("مرحبا") + "</b></color>", chat.ChatDisplayOutput.text);
        Assert.Equal(Color.white, chat.ChatDisplayOutput.color);
        Assert.Equal(FontStyles.Bold, chat.ChatDisplayOutput.fontStyle);
        // A line without a speaker is all body; an open colour tag in the prefix is closed.
        chat.ChatDisplayOutput.text = "";
        chat.AddToChatOutput("مرحبا");
        Assert.Equal("<color=#FFFFFFFF><b>" + Shaped("مرحبا") + "</b></color>", chat.ChatDisplayOutput.text);
        chat.ChatDisplayOutput.text = "";
        // Without a closing tag the prefix runs to the first colon and its space. The open colour
        // tag is closed there, before the white body starts.
        chat.AddToChatOutput("<color=red>Ali: مرحبا");
        Assert.Equal("<color=red>Ali: </color><color=#FFFFFFFF><b>" + Shaped("مرحبا") + "</b></color>", chat.ChatDisplayOutput.text);
        // A new line leaves the line already shaped as it is.
        chat.AddToChatOutput("Save");
        Assert.Equal("<color=red>Ali: </color><color=#FFFFFFFF><b>" + Shaped("مرحبا") + "</b></color>\nSave", chat.ChatDisplayOutput.text);
        // Two more frames must leave the appended Latin line as it is.
        Frames(2);
        Assert.EndsWith("\nSave", chat.ChatDisplayOutput.text);
    }
}
