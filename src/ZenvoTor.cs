/*
 * Supplies the segment lists shown for the edited and running Gartanor TGA tests, and inserts new
 * segments into either one. The constructor calls UpdateSegments. That method queues work on the
 * dispatcher which refreshes the sections and copies the last prep Goto segment's temperature-rate
 * bounds into the running test's GotoRate limits. It then updates gases. CurrentSegmentCollection
 * picks prep or main segments using the test's buoyancy-view flag. RunningSegmentCollection builds
 * a full run sequence of prep segments, a prep-end marker, sample segments and measurement
 * markers, plus a cloned reference pass for plain TGA.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CalroVex.InstrumentMercuryTypes;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonUnitsService;

namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Test service for the Gartanor TGA instrument. It builds segment lists that include the
    /// preparation and measurement steps.
    /// </summary>
    public sealed class ZenvoTor : TestService, IZenvoTor
    {
        public ZenvoTor(IUnitsService unitsService, IMercuryInstrument instrumentService, MercuryCommonApplicationService.IApplicationService appService, INotificationService notificationService, ISignalsService signalService)
            : base(unitsService, instrumentService, appService, notificationService, signalService)
        {
            // UpdateSegments only posts its work to the Dispatcher, so the segment and limit
            // refresh happens after the constructor returns, when the dispatcher processes the
            // queue.
            UpdateSegments();
        }

        #region Variables ---------------------------------------------------
        /// <summary>
        /// Parameterless delegate type that wraps the lambda in UpdateSegments, because
        /// Dispatcher.BeginInvoke takes a Delegate rather than a bare lambda.
        /// </summary>
        delegate void del();

        #endregion ----------------------------------------------------------

        #region Properties --------------------------------------------------
        public override ObservableCollection<ISegment> CurrentSegmentCollection
        {
            // Current is cast to GartanorTGATest. When its IsCurrentViewBuoyancy is true the
            // editor works on the procedure's PrepSegments, otherwise on its main Segments.
            get
            {
                //Guards
                if (Current == null)
                {
                    // A new empty collection is returned on each call while there is no current
                    // test, so callers can enumerate without a null check.
                    return new ObservableCollection<ISegment>();
                }

                //Return collection
                return (Current as GartanorTGATest).IsCurrentViewBuoyancy ? (Current.Procedure as GartanorTGAProcedure).PrepSegments : Current.Procedure.Segments;
            }
        }

        public override ObservableCollection<ISegment> RunningSegmentCollection
        {
            get
            {
                //Guards
                if (Running == null || Running.Procedure == null)
                {
                    // Unlike CurrentSegmentCollection, this returns null when nothing is running,
                    // so callers must check for it.
                    return null;
                }

                //If running TGA, show preparation as well
                if ((Running.TestType == MercuryProcedureType.TGA) ||
                    (Running.TestType == MercuryProcedureType.TGABuoyancy))
                {
                    //Prepend sample segments with prep
                    ObservableCollection<ISegment> segmentCollection = new ObservableCollection<ISegment>();
                    // Example: TGA with 2 prep and 3 sample segments yields 2 prep, PrepEnd, 3
                    // sample, Measure1, 3 cloned sample, Measure2, which is 11 items. TGABuoyancy
                    // yields 2, PrepEnd, 3, Measure1, Measure3, which is 8.
                    foreach (ISegment segment in (Running.Procedure as GartanorTGAProcedure).PrepSegments)
                    {
                        segmentCollection.Add(segment);
                    }
                    segmentCollection.Add(new PrepEndSegment(UnitsService, InstrumentService));
                    foreach (ISegment segment in (Running.Procedure as GartanorTGAProcedure).Segments)
                    {
                        segmentCollection.Add(segment);
                    }
                    segmentCollection.Add(new Measure1Segment(UnitsService, InstrumentService));

                    //Append reference if optional
                    if (Running.TestType == MercuryProcedureType.TGA)
                    {
                        //Append reference segments
                        foreach (ISegment segment in (Running.Procedure as GartanorTGAProcedure).Segments)
                        {
                            // The reference pass repeats the same sample segments, so each is
                            // cloned to keep the two passes as separate instances in one list.
                            segmentCollection.Add(segment.Clone() as ISegment);
                        }
                        segmentCollection.Add(new Measure2Segment(UnitsService, InstrumentService));
                    }
                    else
                    {
                        //Section 3 included
                        segmentCollection.Add(new Measure3Segment(UnitsService, InstrumentService));
                    }

                    // A new collection is built on every get, so editing it does not change the
                    // procedure. AddSegment changes Running.Procedure.Segments and raises the
                    // property change instead.
                    return segmentCollection;
                }

                //Return sample only
                return Running.Procedure.Segments;
            }
        }
        #endregion ----------------------------------------------------------

        #region Functions ---------------------------------------------------
        protected override void UpdateSegments()
        {
            //Guards
            if (_disposing == true)
            {
                // While disposing, nothing is queued, so no dispatcher work runs against a service
                // being torn down.
                return;
            }

            //Update Segments
            del doIt = new del(() =>
                {
                    //Update Segments --------------------------------------------
                    SectionsUpdating();

                    //Segment1
                    ISegment segment1 = (Current.Procedure as GartanorTGAProcedure).PrepSegments.First(x => x.Type == MercuryCommonTestService.Enums.SegmentType.Goto);
                    ISegment segment2 = (Current.Procedure as GartanorTGAProcedure).PrepSegments.Last(x => x.Type == MercuryCommonTestService.Enums.SegmentType.Goto);
                    // With a single Goto in the prep list, First and Last return the same segment
                    // and the rate limits are left alone. With two or more, the last one drives
                    // them.
                    if (segment1 != segment2)
                    {
                        //Update segment 2 -----
                        segment2.UnitsService = UnitsService;

                        // Runs through the current test's dispatch. The running test is checked
                        // again inside because it may have ended or changed by then. The last
                        // Goto's max and min temperature rates become the GotoRate bounds, and the
                        // value is then reset to the minimum.
                        Current.DispatchAction(() =>
                        {
                            //Running test may be null
                            if ((Running != null) && (Running.Procedure != null) && (segment2.EditTime != null))
                            {
                                ((GartanorTGATest)Running).Limits.GotoRate.MaxValue = segment2.EditTime.MaxTemperatureRate.Value;
                                ((GartanorTGATest)Running).Limits.GotoRate.MinValue = segment2.EditTime.MinTemperatureRate.Value;

                                //Adjust target limits
                                ((GartanorTGATest)Running).Limits.GotoRate.ResetValueToMinValue();
                            }
                        });
                    }

                    //Update gases -----------------------------------------------
                    UpdateGases();
                });
            // Asynchronous at Normal priority, so the caller returns before segments and gases are
            // refreshed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, doIt);
        }

        public override void AddSegment(ISegment segment, MercuryCommonTestService.Model.Enums.SegmentCollection collection)
        {
            //Guards
            if (segment == null)
            {
                // A null segment is ignored and nothing is added.
                return;
            }

            //Clone segment
            Segment segClone = (Segment)segment.Clone();

            //Update limits
            IsoThermalSegment newSegment = new IsoThermalSegment(UnitsService, InstrumentService);
            // The clone needs its own UniqueTag instead of the source's. A throwaway
            // IsoThermalSegment generates one, and that temporary is disposed right after.
            segClone.InstrumentItemSegment.UniqueTag = newSegment.InstrumentItemSegment.UniqueTag;
            newSegment.Dispose();


            //Add Segment
            if (collection == MercuryCommonTestService.Model.Enums.SegmentCollection.Current)
            {
                //Guards
                if ((Current.Procedure as GartanorTGAProcedure).AllSegments == null)
                {
                    // Without an AllSegments list the clone is not added to the current procedure.
                    return;
                }

                //Assign collection
                segClone.SegmentCollection = (Current.Procedure as GartanorTGAProcedure).AllSegments;

                //By default is not selected
                foreach (ISegment iSegment in (Current.Procedure as GartanorTGAProcedure).AllSegments)
                {
                    // Every existing segment is deselected so that only the new clone ends up
                    // selected once it is added.
                    iSegment.IsSelected = false;
                }

                //Default gas channels
                if (segment is MercuryCommonTestService.Model.ISupportGdmChannelSelection)
                {
                    ((MercuryCommonTestService.Model.ISupportGdmChannelSelection)segClone).ChannelA.SelectedChannel = ((MercuryCommonTestService.Model.ISupportGdmChannelSelection)segClone).ChannelA.ChannelList.FirstOrDefault(x => x.Key == InstrumentService.BlendingGdm.PrimaryGas).Key;
                    ((MercuryCommonTestService.Model.ISupportGdmChannelSelection)segClone).ChannelB.SelectedChannel = ((MercuryCommonTestService.Model.ISupportGdmChannelSelection)segClone).ChannelB.ChannelList.FirstOrDefault(x => x.Key == InstrumentService.BlendingGdm.SecondaryGas).Key;
                }

                //Add --------------------------------------------------------
                CurrentSegmentCollection.Add(segClone);
                // The clone is added to whichever list CurrentSegmentCollection resolves to, prep
                // or main by the view flag, although its SegmentCollection points at AllSegments.
                RaisePropertyChanged("CurrentSegmentCollection");

                //Validate
                Current.ValidateTest();

                //Update UI
                segClone.IsSelected = true;
            }
            else
            {
                //Add --------------------------------------------------------
                Running.Procedure.Segments.Add(segClone);

                //Adjust
                Running.ReAdjustProcedureLimits();
                // Limits are readjusted before validation so the procedure is checked against the
                // new bounds. The notification then makes the getter rebuild the run list with the
                // new segment.
                Running.Procedure.Validate(false);
                RaisePropertyChanged("RunningSegmentCollection");
            }
        }

        public override ITest CreateTest(MercuryTestStatus status = MercuryTestStatus.Clean)
        {
            // The test gets this service and its Dispatcher, so it can call back and marshal work
            // to the UI thread.
            return new GartanorTGATest(this, Dispatcher, UnitsService, InstrumentService, ApplicationService, status);
        }
        #endregion ----------------------------------------------------------

        #region Parameters Properties ---------------------------------------
        protected override int PanNumberMax
        {
            get
            {
                // Highest pan number this service allows for the instrument.
                return 25;
            }
        }
        #endregion ----------------------------------------------------------
    }
}
