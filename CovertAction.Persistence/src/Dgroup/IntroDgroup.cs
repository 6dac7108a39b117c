using CovertAction.Core.Intro;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
///   The look of the introduction screen.
/// </summary>
public static class IntroDgroup
{
  /// <summary>
  ///   The length of each padded line.
  /// </summary>
  private const int PageRow = 81;

  /// <summary>
  ///   The length of the text that blanks a row.
  /// </summary>
  private const int BlankRowLength = 83;

  /// <summary>
  ///   The texts behind the introduction screen.
  /// </summary>
  public static StateLayout<IntroState> Layout { get; } =
    new StateLayout<IntroState>("INTRO DGROUP")
      .Text(346, BlankRowLength, "DS:015a the text that blanks a row",
            s => s.BlankRow, (s, v) => s.BlankRow = v)
      .Text(429, PageRow, "DS:01ad framed row without text",
            s => s.BorderRow, (s, v) => s.BorderRow = v)
      .Text(519, 3, "DS:0207 colour of the title frame",
            s => s.TitleColour, (s, v) => s.TitleColour = v)
      .Text(522, PageRow, "DS:020a top row of the frame",
            s => s.TopFrame, (s, v) => s.TopFrame = v)
      .Text(603, PageRow, "DS:025b title row: the version",
            s => s.TitleRows[0], (s, v) => s.TitleRows[0] = v)
      .Text(684, PageRow, "DS:02ac title row: the authors",
            s => s.TitleRows[1], (s, v) => s.TitleRows[1] = v)
      .Text(765, PageRow, "DS:02fd title row: the copyright",
            s => s.TitleRows[2], (s, v) => s.TitleRows[2] = v)
      .Text(846, PageRow, "DS:034e title row: the reservation",
            s => s.TitleRows[3], (s, v) => s.TitleRows[3] = v)
      .Text(927, PageRow, "DS:039f bottom row of the frame",
            s => s.BottomFrame, (s, v) => s.BottomFrame = v)
      .Text(1008, PageRow, "DS:03f0 the graphics question",
            s => s.GraphicsPrompt, (s, v) => s.GraphicsPrompt = v)
      .Text(1089, PageRow, "DS:0441 the sound question",
            s => s.SoundPrompt, (s, v) => s.SoundPrompt = v)
      .Text(1170, 25, "DS:0492 \"1. Joystick and Keyboard\"",
            s => s.ControlChoices[0], (s, v) => s.ControlChoices[0] = v)
      .Text(1195, 17, "DS:04ab \"2. Keyboard only\"",
            s => s.ControlChoices[1], (s, v) => s.ControlChoices[1] = v)
      .Text(1212, 3, "DS:04bc colour of the last words",
            s => s.WaitColour, (s, v) => s.WaitColour = v)
      .Text(1215, 21, "DS:04bf \"One Moment Please...\"",
            s => s.OneMoment, (s, v) => s.OneMoment = v)
      .TextPointer(1236, "DS:04d4 gfx_menu_text[0]", (s, v) => s.GraphicsChoices[0] = v)
      .TextPointer(1238, "DS:04d6 gfx_menu_text[1]", (s, v) => s.GraphicsChoices[1] = v)
      .TextPointer(1240, "DS:04d8 gfx_menu_text[2]", (s, v) => s.GraphicsChoices[2] = v)
      .TextPointer(1242, "DS:04da gfx_menu_text[3]", (s, v) => s.GraphicsChoices[3] = v)
      .TextPointer(1244, "DS:04dc gfx_menu_text[4]", (s, v) => s.GraphicsChoices[4] = v)
      .TextPointer(1246, "DS:04de snd_menu_text[0]", (s, v) => s.SoundChoices[0] = v)
      .TextPointer(1248, "DS:04e0 snd_menu_text[1]", (s, v) => s.SoundChoices[1] = v)
      .TextPointer(1250, "DS:04e2 snd_menu_text[2]", (s, v) => s.SoundChoices[2] = v)
      .TextPointer(1252, "DS:04e4 snd_menu_text[3]", (s, v) => s.SoundChoices[3] = v)
      .TextPointer(1254, "DS:04e6 snd_menu_text[4]", (s, v) => s.SoundChoices[4] = v)
      .TextPointer(1256, "DS:04e8 snd_menu_text[5]", (s, v) => s.SoundChoices[5] = v)
      .Text(1258, 7, "DS:04ea snd_driver_letters",
            s => s.SoundLetters, (s, v) => s.SoundLetters = v)
      .Text(1270, 6, "DS:04f6 gfx_driver_letters",
            s => s.GraphicsLetters, (s, v) => s.GraphicsLetters = v);
}
