/*
 * Unit tests for the pure model and convention code, plus one check of the Grasshopper type
 * mapper. They cover how a descriptor's group name and data type decide its role, how the input
 * descriptors become an ordered schema list, and how a FormModel groups fields into sections and
 * reports values. No document, UI thread or HTTP bridge is involved, so these tests need no host
 * setup.
 */
using System.Collections.Generic;
using System.Linq;
using BelviRel.Grasshopper.Core.Convention;
using BelviRel.Grasshopper.Core.Model;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Plugin.Reflection;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;

namespace BelviRel.Grasshopper.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The fourth constructor argument is true exactly when no group is given, so a null group
        /// also marks the descriptor in that way.
        /// </summary>
        private static RawParameterDescriptor Descriptor(string nick, ParameterType type, string group, object value = null) =>
            new RawParameterDescriptor(nick, type, group == null, group, true, value);

        [Fact]
        public void Classify_UsesTrimmedCaseInsensitiveGroupPrefixAndGeometryType()
        {
            // Leading spaces are trimmed, and any group whose name starts with "input" in any case
            // counts as an input group; a Point counts as geometry.
            Assert.Equal(ParameterRole.InputGeometry, GHModifiersNamingConvention.Classify(Descriptor("a", ParameterType.Point, "  inputs")));
            // "INPUT 2" still matches because only the prefix is compared, and a Number lands in
            // the non-geometry input role.
            Assert.Equal(ParameterRole.InputNonGeometry, GHModifiersNamingConvention.Classify(Descriptor("a", ParameterType.Number, "INPUT 2")));
            Assert.Equal(ParameterRole.Output, GHModifiersNamingConvention.Classify(Descriptor("a", ParameterType.Geometry, "Outputs")));
            // The trailing space is trimmed; Text in an output group gives the non-geometry output
            // role, while Geometry above gives plain Output.
            Assert.Equal(ParameterRole.OutputNonGeometry, GHModifiersNamingConvention.Classify(Descriptor("a", ParameterType.Text, "outputs ")));
            // The prefix must open the name, so "My Inputs" gets no role even though it contains
            // the word.
            Assert.Equal(ParameterRole.None, GHModifiersNamingConvention.Classify(Descriptor("a", ParameterType.Geometry, "My Inputs")));
            // A parameter with no group never gets a role, whatever its type.
            Assert.Equal(ParameterRole.None, GHModifiersNamingConvention.Classify(Descriptor("a", ParameterType.Number, null)));
        }

        [Fact]
        public void IsGeometryPipeOutput_OnlyForGeometryInAnOutputGroup()
        {
            // Only geometry in an output group counts; a Point is treated as geometry here as
            // well.
            Assert.True(GHModifiersNamingConvention.IsGeometryPipeOutput(Descriptor("a", ParameterType.Point, "Outputs")));
            Assert.False(GHModifiersNamingConvention.IsGeometryPipeOutput(Descriptor("a", ParameterType.Number, "Outputs")));
            Assert.False(GHModifiersNamingConvention.IsGeometryPipeOutput(Descriptor("a", ParameterType.Geometry, "Inputs")));
        }

        [Fact]
        public void ToSchemaList_KeepsInputsInWalkOrderAndShowsPointsAsGeometry()
        {
            // One input geometry, one output, one ungrouped parameter and one input in a second
            // group, so only the two inputs should survive.
            var schemas = GHModifiersNamingConvention.ToSchemaList(new[]
            {
                Descriptor("Site", ParameterType.Point, "Inputs"),
                Descriptor("Result", ParameterType.Geometry, "Outputs"),
                Descriptor("Loose", ParameterType.Number, null),
                Descriptor("Width", ParameterType.Number, "Inputs B", 4.0),
            });

            // Inputs keep the order in which they were passed, and the output and the ungrouped
            // parameter are dropped.
            Assert.Equal(new[] { "Site", "Width" }, schemas.Select(s => s.Name));
            // The Point input is reported with the broader Geometry type.
            Assert.Equal(new[] { ParameterType.Geometry, ParameterType.Number }, schemas.Select(s => s.Type).ToArray());
            Assert.Equal(new[] { "Inputs", "Inputs B" }, schemas.Select(s => s.GroupName));
            // The descriptor's value passes through as the schema default.
            Assert.Equal(4.0, schemas[1].DefaultValue);
        }

        [Fact]
        public void FormModel_GroupsFieldsBySectionAndReportsEffectiveValues()
        {
            // Width and Flip share "Inputs" but are not adjacent in the list, so this checks that
            // they are grouped together and not split by Site.
            var model = new FormModel(new[]
            {
                new ParameterSchema("Width", "Inputs", ParameterType.Number, 4.0),
                new ParameterSchema("Site", "Inputs B", ParameterType.Geometry, null),
                new ParameterSchema("Flip", "Inputs", ParameterType.Boolean, false),
            });
            var changed = new List<FormField>();
            // Fields[1] is Flip, the second field of the "Inputs" section, because Site belongs to
            // a section of its own.
            var flip = model.Sections[0].Fields[1];
            flip.ValueChanged += changed.Add;

            // Setting the value should raise ValueChanged once, with the field itself as the
            // argument.
            flip.SetValue(true);

            // Sections follow the order in which their groups first appear.
            Assert.Equal(new[] { "Inputs", "Inputs B" }, model.Sections.Select(s => s.GroupName));
            Assert.Equal(new[] { "Width", "Flip" }, model.Sections[0].Fields.Select(f => f.Name));
            Assert.Equal(new[] { flip }, changed);
            var values = model.GetValues();
            // Width was never set, so its schema default is reported.
            Assert.Equal(4.0, values["Width"]);
            Assert.Equal(true, values["Flip"]);
            // Site has no default and no value, so its entry exists but is null.
            Assert.Null(values["Site"]);
        }

        [Fact]
        public void ParameterType_MapperNamesMeetTheFormFactoryNames()
        {
            // Each Grasshopper object type maps to the ParameterType name the form factory
            // expects: a slider gives Number and a panel gives Text.
            Assert.Equal(ParameterType.Number, GHModifiersParamTypeMapper.Map(new GH_NumberSlider()));
            Assert.Equal(ParameterType.Integer, GHModifiersParamTypeMapper.Map(new Param_Integer()));
            Assert.Equal(ParameterType.Text, GHModifiersParamTypeMapper.Map(new GH_Panel()));
            Assert.Equal(ParameterType.Boolean, GHModifiersParamTypeMapper.Map(new GH_BooleanToggle()));
            // A generic object parameter has no form control, so it maps to Unsupported.
            Assert.Equal(ParameterType.Unsupported, GHModifiersParamTypeMapper.Map(new Param_GenericObject()));
        }
    }
}
