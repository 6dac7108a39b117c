using CovertAction.Core.Final;
using CovertAction.Msc;

namespace CovertAction.Presentation.Final
{
    public sealed partial class Headquarters
    {
        // The eight variants of a plot as bits of its Done mask.
        const int AllVariants = (1 << PlotDefinition.Variants) - 1;
        const int VariantDigit = 5;
        const int PartDigit = 6;

        /// <summary>
        /// The apartment scene between the briefing and the case: the plot's crime for the case is
        /// drawn, and the agent at home hears the plot's text over the apartment's animation, the
        /// plot's first text after a briefing and its later text when the plot carries on.
        /// </summary>
        void ApartmentScene()
        {
            var state = _state;
            var plot = state.Pl;
            // The original tells the scene before it draws the case's crime, so the text names the
            // variant and the objects of the case before: a stale plot.
            if (_behaviour.FixApartmentSceneStalePlot)
            {
                DrawCaseCrime();
            }

            var first = state.BriefingShown;
            var replacements = state.VariableValueTexts;
            replacements[VictimValue] = plot.Object.Text;
            replacements[ObjectValue] = plot.Object2.Text;
            // Characters 3 and 4 of the tag carry the plot type, as in the briefing; the later text
            // also carries the variant in character 5. Character 6 counts through the parts.
            var tag = state.PlotTag;
            tag.Text = state.PlotVariantTags[first ? 0 : 1];
            tag[3] = Digit(plot.Type / DecimalBase);
            tag[4] = Digit(plot.Type % DecimalBase);
            if (!first)
            {
                tag[VariantDigit] = Digit(plot.Index);
            }

            _world.Graphics.SetColorMaps(state.BriefingColorMap, state.BriefingColorMap);
            Menus.StartAnimation(state.ApartmentPanFile, 0, 0);
            // The scene's first box begins with its heading.
            state.Txt.Text = state.ApartmentItems[first ? 0 : 1];
            bool more;
            do
            {
                more = Text.ReadTextWithVars(state.ApartmentTextFile, tag.Text, 0);
                if (more)
                {
                    ShowBriefingBox(BriefingColumns);
                    ClearTextBox();
                }
                state.Txt.Text = "";
                tag[PartDigit]++;
            }
            while (more);

            if (!_behaviour.FixApartmentSceneStalePlot)
            {
                DrawCaseCrime();
            }
        }

        /// <summary>
        /// Draws the plot's variant for the case, one whose crime has not been carried out while any
        /// is left, and takes its crime and its two objects.
        /// </summary>
        void DrawCaseCrime()
        {
            var plot = _state.Pl;
            var definition = _state.Plots[plot.Type];
            do
            {
                plot.Index = (short)CaseSetup.Random(_state, PlotDefinition.Variants);
            }
            while ((plot.Done & C16.Shl((short)1, plot.Index)) != 0 && (plot.Done & AllVariants) != AllVariants);

            plot.Crime = definition.CrimeFile[plot.Index];
            plot.Object.Text = definition.ItemA[plot.Index];
            plot.Object2.Text = definition.ItemB[plot.Index];
        }
    }
}
