/*
 * Creates or reuses Revit dimensions in a view that measure lighting fixtures' centre references,
 * either against a target face or along a chain of aligned fixtures. FixtureRecords projects each
 * fixture onto the view plane and collects its centre references for each view axis. AlignedGroups
 * and ValidRuns split those records into chains, and AxisDimension and AlignedChains try reference
 * sets through CreateOrReuse. The dictionary built by Existing is passed in and updated on every
 * creation, so a matching reference set moves the existing dimension instead of adding a second
 * one. Each creation or move runs in its own SubTransaction, so an outer Transaction must already
 * be open.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim {
    internal static class LightingDimensionsCore {
        /// <summary>
        /// Caps how many reference lists Combinations returns. For example, three fixtures with 6
        /// references each give 6, then 36, then 216 products, and the last stage stops at 128.
        /// </summary>
        private const int MaxReferenceCombinations = 128;

        /// <summary>
        /// Maps the reference key of each dimension of the given type in the view to that
        /// dimension; the first dimension found for a key wins. A dimension is skipped silently if
        /// reading its type or references throws.
        /// </summary>
        internal static Dictionary<string,Dimension> Existing(Document document, View view, DimensionType type) {
            Dictionary<string,Dimension> result=new Dictionary<string,Dimension>(StringComparer.Ordinal);
            long typeId=LightingGeometry.IdNumber(type.Id);
            foreach (Dimension dim in new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension))) {
                try {
                    if(LightingGeometry.IdNumber(dim.GetTypeId())!=typeId)continue;
                    List<Reference> refs=new List<Reference>();
                    foreach(Reference r in dim.References)refs.Add(r);
                    string key=LightingGeometry.CollectionKey(document,refs);
                    // A null key means the references could not be keyed, so that dimension can
                    // never be matched for reuse.
                    if(key!=null&&!result.ContainsKey(key))result.Add(key,dim);
                } catch(Exception) {}
            }
            return result;
        }

        /// <summary>
        /// Builds a bound line parallel to axis through point shifted by offset along
        /// perpendicular. It spans 0 to distance and extends past both ends by 150 mm or 5% of the
        /// span, whichever is larger. For distance −3 ft the extension is about 0.492 ft, giving a
        /// = −3.492 and b = 0.492. A zero distance still yields a line about 0.98 ft long, so
        /// CreateBound gets two distinct points.
        /// </summary>
        static Line DimensionLine(XYZ point, XYZ axis, XYZ perpendicular, double distance, double offset) {
            double extension=Math.Max(LightingGeometry.MillimetersToFeet(150),Math.Abs(distance)*0.05);
            double a=Math.Min(0,distance)-extension,b=Math.Max(0,distance)+extension;
            XYZ line=point.Add(perpendicular.Multiply(offset));
            return Line.CreateBound(line.Add(axis.Multiply(a)),line.Add(axis.Multiply(b)));
        }

        /// <summary>
        /// Returns where the curve lies along perpendicular, using its first end point. If reading
        /// the end point throws and the curve is a Line, its origin is used instead; otherwise the
        /// result is null.
        /// </summary>
        static double? PerpendicularCoordinate(Curve curve, XYZ perpendicular) {
            if(curve==null)return null;
            try{return curve.GetEndPoint(0).DotProduct(perpendicular);}catch(Exception) {}
            Line line=curve as Line; return line==null?(double?)null:line.Origin.DotProduct(perpendicular);
        }

        /// <summary>
        /// Shifts an existing dimension only across its line, so its offset matches desired without
        /// changing which references it measures. It returns true only when a move was committed.
        /// It returns false with a null error when the gap is within 0.1 mm, and false with an
        /// error message when reading or moving fails.
        /// </summary>
        static bool Relocate(Document document, Dimension dimension, Line desired, XYZ perpendicular, out string error) {
            error=null;
            Curve current;
            try{current=dimension.Curve;}
            catch(Exception e){error="Could not read the existing dimension line: "+e.Message;return false;}
            double? currentOffset=PerpendicularCoordinate(current,perpendicular);
            double? desiredOffset=PerpendicularCoordinate(desired,perpendicular);
            if(!currentOffset.HasValue||!desiredOffset.HasValue) {
                error="Could not calculate the existing dimension-line position.";
                return false;
            }
            // For example, current 2.0 ft and desired 2.5 ft give delta 0.5. The move vector is
            // perpendicular × delta, which equals the real offset change only when perpendicular
            // has unit length.
            double delta=desiredOffset.Value-currentOffset.Value;
            if(Math.Abs(delta)<=LightingGeometry.MillimetersToFeet(0.1))return false;
            using(SubTransaction move=new SubTransaction(document)) {
                try {
                    move.Start();
                    ElementTransformUtils.MoveElement(document,dimension.Id,perpendicular.Multiply(delta));
                    document.Regenerate();
                    if(move.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Revit did not commit the dimension-line relocation.");
                    return true;
                } catch(Exception e) {
                    // A failed Commit may already have ended the subtransaction, so rollback is
                    // attempted only while it is still started.
                    if(move.GetStatus()==TransactionStatus.Started)move.RollBack();
                    error=e.Message;return false;
                }
            }
        }

        /// <summary>
        /// If the reference key is already in existing, the stored dimension is returned and
        /// relocated to line. It is returned even when relocation fails, in which case state is
        /// "existing" and error is set. Otherwise a new dimension is created and, when the key is
        /// not null, stored so later calls reuse it. Returns null with error on failure.
        /// </summary>
        static Dimension CreateOrReuse(Document document, View view, Line line, XYZ perpendicular, IList<Reference> references, DimensionType type, Dictionary<string,Dimension> existing, out string state, out string error) {
            state=null;error=null;
            string key=LightingGeometry.CollectionKey(document,references);
            Dimension existingDimension;
            // A null key skips the lookup, so such reference sets are always created anew and
            // never stored.
            if(key!=null&&existing.TryGetValue(key,out existingDimension)) {
                bool relocated=Relocate(document,existingDimension,line,perpendicular,out error);
                state=relocated?"existing-relocated":"existing";
                return existingDimension;
            }
            using(SubTransaction create=new SubTransaction(document)) {
                try {
                    create.Start();
                    ReferenceArray array=new ReferenceArray();
                    foreach(Reference r in references)array.Append(r);
                    Dimension dimension=document.Create.NewDimension(view,line,array,type);
                    if(dimension==null)throw new InvalidOperationException("Revit returned no dimension.");
                    document.Regenerate();
                    if(create.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Revit did not commit the dimension.");
                    // Updating the shared dictionary lets a later chain or axis with the same
                    // references reuse this dimension instead of duplicating it.
                    if(key!=null)existing[key]=dimension;
                    state="created";return dimension;
                } catch(Exception e) {
                    if(create.GetStatus()==TransactionStatus.Started)create.RollBack();
                    error=e.Message;return null;
                }
            }
        }

        /// <summary>
        /// Measures from one fixture's centre to the first face candidate, in the order Candidates
        /// returns them, that Revit accepts. Each candidate gets its own line, and every centre
        /// reference is tried against it. On failure only Reason and LastError are filled, and
        /// Dimension stays null.
        /// </summary>
        internal static LightingAxisResult AxisDimension(Document document, View view, string axisLabel, IEnumerable<LightingFaceRecord> faces, LightingFixtureRecord fixture, XYZ axis, XYZ perpendicular, bool perpendicularAlongUp, LightingCentreReference centreRefs, DimensionType type, double lineOffset, Dictionary<string,Dimension> existing) {
            LightingAxisResult result=new LightingAxisResult { Axis=axisLabel, CentreReferenceType=centreRefs.Type, CentreAlignment=centreRefs.Alignment };
            if(centreRefs.References.Count==0) { result.Reason=centreRefs.Reason??"No compatible family centre reference."; return result; }
            List<LightingFaceCandidate> candidates=LightingGeometry.Candidates(faces,fixture.Centre,axis,perpendicular,perpendicularAlongUp);
            result.CandidateCount=candidates.Count;
            if(candidates.Count==0) { result.Reason="No target outer face is aligned with this view axis and overlaps the element centre in the other direction."; return result; }
            foreach(LightingFaceCandidate candidate in candidates) {
                Line line=DimensionLine(fixture.PointOnPlane,axis,perpendicular,candidate.SignedDistance,lineOffset);
                foreach(Reference centre in centreRefs.References) {
                    string state,error;
                    Dimension dimension=CreateOrReuse(document,view,line,perpendicular,new[]{centre,candidate.Face.Reference},type,existing,out state,out error);
                    // A rejected pair does not stop the search; only the latest error message is
                    // kept.
                    if(dimension==null) { if(error!=null)result.LastError=error; continue; }
                    // For example, SignedDistance −0.5 ft is reported as 152.4 mm, since the sign
                    // is dropped and the value is rounded to 0.1 mm.
                    result.Dimension=dimension;result.State=state;result.LastError=error;result.TargetElementId=candidate.Face.ElementId;result.DistanceMm=Math.Round(LightingGeometry.FeetToMillimeters(Math.Abs(candidate.SignedDistance)),1);
                    return result;
                }
            }
            result.Reason="Revit rejected all geometrically compatible face pairs.";
            return result;
        }

        /// <summary>
        /// Fixtures whose centre cannot be found are dropped. The centre is projected onto the
        /// plane through the view origin, and its right and up coordinates are read from that
        /// point. Horizontal holds references found with the right direction and Vertical those
        /// found with the up direction.
        /// </summary>
        internal static List<LightingFixtureRecord> FixtureRecords(Document document, View view, IEnumerable<Element> fixtures) {
            List<LightingFixtureRecord> result=new List<LightingFixtureRecord>();
            XYZ right=view.RightDirection.Normalize(), up=view.UpDirection.Normalize(), normal=view.ViewDirection.Normalize();
            foreach(Element fixture in fixtures) {
                XYZ centre=LightingGeometry.CentreOf(fixture,view);if(centre==null)continue;
                XYZ projected=LightingGeometry.ProjectPoint(centre,view.Origin,normal);
                result.Add(new LightingFixtureRecord {
                    Element=fixture,Id=LightingGeometry.IdNumber(fixture.Id),Centre=centre,PointOnPlane=projected,
                    RightCoordinate=projected.DotProduct(right),UpCoordinate=projected.DotProduct(up),
                    Horizontal=LightingGeometry.CentreReferences(document,fixture,right,normal),
                    Vertical=LightingGeometry.CentreReferences(document,fixture,up,normal)
                });
            }
            return result;
        }

        static double Coordinate(LightingFixtureRecord record, bool right){return right?record.RightCoordinate:record.UpCoordinate;}

        /// <summary>
        /// Sorts by the alignment coordinate, then by the other coordinate, then by Id. A group's
        /// window is anchored at its first value, so drift cannot chain. With tolerance 0.1 the
        /// values 0, 0.06 and 0.12 give [0, 0.06] and [0.12]. Groups of fewer than two records are
        /// discarded, so here only the first is returned.
        /// </summary>
        internal static List<List<LightingFixtureRecord>> AlignedGroups(IEnumerable<LightingFixtureRecord> records, bool alignOnRight, double tolerance) {
            List<LightingFixtureRecord> sorted=new List<LightingFixtureRecord>(records);
            sorted.Sort((a,b)=> {
                int c=Coordinate(a,alignOnRight).CompareTo(Coordinate(b,alignOnRight));
                if(c!=0)return c;
                c=Coordinate(a,!alignOnRight).CompareTo(Coordinate(b,!alignOnRight));
                return c!=0?c:a.Id.CompareTo(b.Id);
            });
            List<List<LightingFixtureRecord>> result=new List<List<LightingFixtureRecord>>();
            List<LightingFixtureRecord> current=new List<LightingFixtureRecord>();
            double first=0;
            foreach(LightingFixtureRecord record in sorted) {
                double value=Coordinate(record,alignOnRight);
                if(current.Count==0)first=value;
                else if(value-first>tolerance) {
                    if(current.Count>=2)result.Add(OrderGroup(current,alignOnRight));
                    current=new List<LightingFixtureRecord>();first=value;
                }
                current.Add(record);
            }
            if(current.Count>=2)result.Add(OrderGroup(current,alignOnRight));
            return result;
        }

        /// <summary>
        /// Sorts the group in place along the non-aligned coordinate, so each group runs in order
        /// along the direction its chain will measure.
        /// </summary>
        static List<LightingFixtureRecord> OrderGroup(List<LightingFixtureRecord> group, bool alignOnRight) {
            group.Sort((a,b)=> {int c=Coordinate(a,!alignOnRight).CompareTo(Coordinate(b,!alignOnRight));return c==0?a.Id.CompareTo(b.Id):c;});
            return group;
        }

        /// <summary>
        /// Splits an ordered group into runs whose records all have references for the axis. A
        /// record without references ends the current run. A record within 1 mm of the previous one
        /// along the chain also ends the run and is itself left out of the next. Runs of fewer than
        /// two records are dropped.
        /// </summary>
        internal static List<List<LightingFixtureRecord>> ValidRuns(IEnumerable<LightingFixtureRecord> group, bool horizontal) {
            List<List<LightingFixtureRecord>> result=new List<List<LightingFixtureRecord>>();
            List<LightingFixtureRecord> current=new List<LightingFixtureRecord>();
            foreach(LightingFixtureRecord record in group) {
                LightingCentreReference refs=horizontal?record.Horizontal:record.Vertical;
                if(refs.References.Count==0) {
                    if(current.Count>=2)result.Add(current);
                    current=new List<LightingFixtureRecord>();
                } else if(current.Count>0&&Math.Abs(Coordinate(record,horizontal)-Coordinate(current[current.Count-1],horizontal))<=LightingGeometry.MillimetersToFeet(1)) {
                    if(current.Count>=2)result.Add(current);current=new List<LightingFixtureRecord>();
                } else current.Add(record);
            }
            if(current.Count>=2)result.Add(current);
            return result;
        }

        /// <summary>
        /// Forms the product of the options, picking one reference from each in order. For example,
        /// {A1, A2} and {B1} give [A1, B1] and [A2, B1]. It starts from one empty list so the first
        /// option has a prefix to extend. An empty option yields no lists, and no options yields
        /// one empty list.
        /// </summary>
        static IEnumerable<List<Reference>> Combinations(IList<List<Reference>> options) {
            List<List<Reference>> current=new List<List<Reference>>(new[]{new List<Reference>()});
            foreach(List<Reference> option in options) {
                List<List<Reference>> next=new List<List<Reference>>();
                foreach(List<Reference> prefix in current) {
                    foreach(Reference candidate in option) {
                        List<Reference> value=new List<Reference>(prefix);value.Add(candidate);next.Add(value);
                        if(next.Count>=MaxReferenceCombinations)break;
                    }
                    if(next.Count>=MaxReferenceCombinations)break;
                }
                current=next;if(current.Count==0)break;
            }
            return current;
        }

        /// <summary>
        /// Each valid run in each aligned group becomes one chain item, and an item is added even
        /// when Revit rejects every combination. The line is placed at the run's mean perpendicular
        /// coordinate plus lineOffset. Reference combinations are tried until one is created or
        /// reused.
        /// </summary>
        internal static List<LightingChainResult> AlignedChains(Document document, View view, IEnumerable<LightingFixtureRecord> fixtures, bool horizontal, double tolerance, double lineOffset, DimensionType type, Dictionary<string,Dimension> existing) {
            List<LightingChainResult> result=new List<LightingChainResult>();
            XYZ axis=horizontal?view.RightDirection.Normalize():view.UpDirection.Normalize();
            XYZ perpendicular=horizontal?view.UpDirection.Normalize():view.RightDirection.Normalize();
            // Horizontal chains group fixtures that share an up coordinate within tolerance, and
            // vertical chains group those that share a right coordinate.
            List<List<LightingFixtureRecord>> groups=AlignedGroups(fixtures,!horizontal,tolerance);
            for(int group=0;group<groups.Count;group++) {
                List<List<LightingFixtureRecord>> runs=ValidRuns(groups[group],horizontal);
                for(int runIndex=0;runIndex<runs.Count;runIndex++) {
                    List<LightingFixtureRecord> run=runs[runIndex];
                    LightingChainResult item=new LightingChainResult { Axis=horizontal?"horizontal":"vertical",GroupIndex=group+1,RunIndex=runIndex+1 };
                    List<List<Reference>> options=new List<List<Reference>>();
                    foreach(LightingFixtureRecord record in run) {
                        item.ElementIds.Add(record.Id);
                        LightingCentreReference refs=horizontal?record.Horizontal:record.Vertical;
                        item.ReferenceTypes.Add(refs.Type);options.Add(refs.References);
                    }
                    for(int i=1;i<run.Count;i++)item.SegmentDistancesMm.Add(Math.Round(LightingGeometry.FeetToMillimeters(Math.Abs(Coordinate(run[i],horizontal)-Coordinate(run[i-1],horizontal))),1));
                    // Runs are sorted ascending along the chain axis, so this span from first to
                    // last is not negative.
                    double distance=Coordinate(run[run.Count-1],horizontal)-Coordinate(run[0],horizontal);
                    double meanPerpendicular=0;foreach(LightingFixtureRecord record in run)meanPerpendicular+=Coordinate(record,!horizontal);meanPerpendicular/=run.Count;
                    XYZ anchor=run[0].PointOnPlane;
                    // Moves the first fixture's point along perpendicular until its perpendicular
                    // coordinate equals the mean. For example, up coordinates 10 and 10.04 give a
                    // mean of 10.02 and a shift of 0.02 ft.
                    XYZ desiredPoint=anchor.Add(perpendicular.Multiply(meanPerpendicular-anchor.DotProduct(perpendicular)));
                    Line line=DimensionLine(desiredPoint,axis,perpendicular,distance,lineOffset);
                    foreach(List<Reference> refs in Combinations(options)) {
                        // Combinations whose references cannot be keyed are skipped before any
                        // creation is attempted.
                        if(LightingGeometry.CollectionKey(document,refs)==null)continue;
                        string state,error;
                        Dimension dimension=CreateOrReuse(document,view,line,perpendicular,refs,type,existing,out state,out error);
                        if(dimension!=null) { item.Dimension=dimension;item.State=state;item.LastError=error;break; }
                        item.LastError=error;
                    }
                    if(item.Dimension==null)item.Reason="Revit rejected the aligned centre-reference chain.";
                    result.Add(item);
                }
            }
            return result;
        }
    }
}
