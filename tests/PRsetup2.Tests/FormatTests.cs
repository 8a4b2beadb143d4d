using System;
using System.Linq;
using System.Text;
using PressRight;
using Xunit;

namespace PRsetup2.Tests
{
    /// <summary>
    /// "Format CPU memory..." as the main window runs it, read back through the program's own calls.
    /// </summary>
    public class FormatTests
    {
        private static PressRightProfile Profilo()
        {
            var profilo = new PressRightProfile { NomeStrumento = "PRESS 7" };
            profilo.CambiaProfilo(PressRightProfile.CylinderType.PressaSA50_250, PressRightProfile.PresetType.ConFotoelettriche);
            return profilo;
        }

        [Fact]
        public void FormatWritesTheProfileAndOneAdministrator()
        {
            StandIn.Ui(() =>
            {
                using (var i = StandIn.Start())
                {
                    PressRightProfile profilo = Profilo();
                    Assert.Equal("Update completed." + Environment.NewLine + "FormatMemory: UpdateCompleted", FirmwareTests.Aggiorna("USB:" + StandIn.Serial, s => s.FormattaCpu(profilo), out int barra));
                    Assert.Equal(1, i.Resets);

                    var tools = new PressRightTools();
                    Assert.True(tools.ApriComunicazioneConNome("USB:" + StandIn.Serial));
                    Assert.Equal("PRESS 7", tools.DeviceName);
                    byte[] firma = new byte[5], io = new byte[32], utente = new byte[9];
                    tools.ReadNonVolatileMemory(7, firma, firma.Length);
                    tools.ReadNonVolatileMemory(448, io, io.Length);
                    tools.ReadNonVolatileMemory(1087, utente, utente.Length);
                    tools.ChiudiComunicazione();
                    // Protocol 42, extension 80 and an electric press: format 33.
                    Assert.Equal("PRE1", Encoding.ASCII.GetString(firma, 0, 4));
                    Assert.Equal(33, firma[4]);
                    Assert.Equal(profilo.inputType.Select(t => (byte)t).Concat(profilo.outputType.Select(t => (byte)t)), io);
                    Assert.Contains(io, b => b != 0);
                    Assert.Equal(1, utente[0]);
                    Assert.Equal(9724, BitConverter.ToUInt16(utente, 1));
                    Assert.Equal("ADMIN", tools.FirmwareInfo.DecodeString(utente, 3, 6));
                }
            });
        }

        /// <summary>
        /// What the profile gives the firmware for a chosen cylinder and machine, whatever profile
        /// came before it.
        /// </summary>
        [Fact]
        public void TheProfileGivesThePressItsOwnOutputsEncoderAndStartForce()
        {
            // The movable-door electric press drives the safety reset, and the driver reset once.
            var porta = new PressRightProfile();
            porta.CambiaProfilo(PressRightProfile.CylinderType.PressaSA50_250, PressRightProfile.PresetType.Con_Porta_Mobile);
            Assert.Contains(PressRightProfile.OutputType.OUTTYP_RESETSAFETY, porta.outputType);
            Assert.Single(porta.outputType, t => t == PressRightProfile.OutputType.OUTTYP_DRIVER_RESET);

            // An SA180 after an SA300 takes the encoder coefficient an SA180 takes on a new profile.
            var nuovo = new PressRightProfile();
            nuovo.CambiaProfilo(PressRightProfile.CylinderType.PressaSA180_420, PressRightProfile.PresetType.SoloCatena);
            var cambiato = new PressRightProfile();
            cambiato.CambiaProfilo(PressRightProfile.CylinderType.PressaSA300_420, PressRightProfile.PresetType.SoloCatena);
            cambiato.CambiaProfilo(PressRightProfile.CylinderType.PressaSA180_420, PressRightProfile.PresetType.SoloCatena);
            Assert.Equal(nuovo.CoefConvEncoder, cambiato.CoefConvEncoder);

            // A start force of 3000 N, in newtons with no decimals, is 300 in the firmware's units.
            porta.ForzaDiInizioN = 3000;
            Assert.Equal(300, new PressRightProfileConverter(42, 80, porta).ForzaDiInizio());
        }

        [Fact]
        public void ReleaseBelow215IsRefusedAndNothingIsWritten()
        {
            StandIn.Ui(() =>
            {
                using (var i = StandIn.Start(s => s.Release = 214))
                {
                    byte[] prima = (byte[])i.Nvram.Clone();
                    Assert.Equal("Update failed." + Environment.NewLine + "Error: PreviousFirmware", FirmwareTests.Aggiorna("USB:" + StandIn.Serial, s => s.FormattaCpu(Profilo()), out int barra));
                    Assert.True(prima.SequenceEqual(i.Nvram));
                    Assert.Equal(0, i.Resets);
                }
            });
        }
    }
}
