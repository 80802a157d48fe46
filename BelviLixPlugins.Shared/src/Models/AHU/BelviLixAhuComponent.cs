/*
 * Places a component in the drawing and, when IsBelviLixLoaded passes, splices it into an existing
 * duct. Install builds the block, lets the user move it and loops: InsertAsDuctComponent looks for
 * a duct in a window around the part, checks size and room through ValidateConnectingToDuct and
 * ValidateComponentPosition, then cuts the duct with two joint parts, erases the piece between
 * them, aligns the part and draws a duct from each connection. A Yes in a mismatch dialog repeats
 * the move; any other outcome ends the loop. The component also round-trips through JSON and
 * resets its type fields on construction and on deserialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Media3D;
using BelviLix.Plugins.AutoCAD.BL.Utils;

namespace BelviLix.Plugins.Models.AHU
{
	/// <summary>
	/// KnownType names the static GetKnownTypes method below, which the data contract serializer
	/// calls to learn the extra types it may meet.
	/// </summary>
	[KnownType("GetKnownTypes")]
	[DataContract]
	public class BelviLixAhuComponent : BaseBelviLixAhu
    {
        /// <summary>
        /// Example: 90 becomes π/2, about 1.5708, the angle used for the search-window rotations.
        /// </summary>
        public static double ToRadians(double val)
        {
            return (Math.PI / 180) * val;
        }

        /// <summary>
        /// Returns true once a placement is accepted, whether spliced into a duct or left standing.
        /// Returns false when the block cannot be created, when CreateCustomObjectWithConnections
        /// fails, when Move returns false before a placement is accepted, or on the pure AutoCAD
        /// path.
        /// </summary>
        public override bool Install()
		{
			string applicationName = string.Empty;
			if (this.CustomerData != null)
			{
				applicationName = this.CustomerData.ApplicationName;
			}

            // The block is built at the origin; the later Move call puts it where the user wants.
            this.Position = new Point3D(0, 0, 0);
			string blockHandle = this.CreateACADBlockFromDXF(applicationName);
			// An empty handle means block creation failed, and nothing else is created.
			if (blockHandle == string.Empty)
				return false;

            // Only when this check passes does the part become a custom object that can join
            // ducts; otherwise it is inserted as a plain block and the method reports false.
            if(MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                if (this.CreateCustomObjectWithConnections(true))
                {
                    this.SaveAhu();
                    // Links the part to its parent through an attribute only when a parent handle
                    // has been set.
                    if (this.ParentHandle != null)
                    {
				        MagiComUtils.GetMagiComUtilsInstance().SetPartAttribute(this.Handle, ParentAhuAttributeName, this.ParentHandle);
                    }
                    
                    bool inserted = false;

                    // The height before any move is kept so that a part not spliced into a duct is
                    // put back at this Z.
                    var positionZ = this.Position.Z;
                    // Each pass lets the user move the part and then tries to splice it.
                    // InsertAsDuctComponent returns false only when the user asked to reposition
                    // after a failed check, so the loop runs again; it returns true both after a
                    // splice and when no duct is used, which ends the loop.
                    while(!inserted)
                    {
                        if (!this.Move(false))
                            break;
                        bool insertedToDuct = false;
                        inserted = this.InsertAsDuctComponent(out insertedToDuct);

                        // With no duct joined only Z is restored; X and Y stay where the user
                        // moved the part, and direction and normal are unchanged.
                        if (!insertedToDuct)
                        {
                            Point3D newPos = new Point3D(this.Position.X, this.Position.Y, positionZ);
                            MagiComUtils.GetMagiComUtilsInstance().MovePart(new AcadHandlesList(this.Handle), this.Position, this.Direction, this.Normal, newPos, this.Direction, this.Normal);
                            this.Position = newPos;
                        }
                    }

                    return inserted;
                }
            }
            else
            {
				InstallToPureAutoCAD(blockHandle, this.GetAhu());
            }
			return false;
		}

        /// <summary>
        /// Hands this placed part over to copyFrom: the copy takes this handle and the connection
        /// handles, is saved, and its pipe connections write their pressure and flow onto their
        /// stubs. copyFrom must be a BelviLixAhuComponent, or the cast throws InvalidCastException.
        /// </summary>
        public override void UpdateData(PluginAhu copyFrom)
        {
            var copy = (BelviLixAhuComponent)copyFrom;
            copy.Handle = this.Handle;
            copy.CopyConnectionHandles(this);
            copy.SaveAhu();

            // Update stub pipes
            foreach (BelviLixAhuConnection conn in copy.Connections)
            {
                if (conn.ConnectionType == "pipe")
                {
                    conn.WriteConnectionStubPipeData();
                }
            }
        }

        /// <summary>
        /// Returns false only when a check failed and the user chose Yes to reposition. Returns
        /// true with insertedToDuct false when no duct was found or the user declined, and true
        /// with insertedToDuct true after the duct was split, the middle piece erased and both
        /// connections joined by new ducts.
        /// </summary>
        public bool InsertAsDuctComponent(out bool insertedToDuct)
        {
            insertedToDuct = false;
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            
            // 1. Get position and orientation of the component
            Point3D ahuPartPos = magiComUtils.GetPartAttribute<Point3D>(this.Handle, "/part/position/wcs");
            Vector3D ahuPartDir = magiComUtils.GetPartAttribute<Vector3D>(this.Handle, "/part/direction/wcs");
            Vector3D ahuPartNormal = magiComUtils.GetPartAttribute<Vector3D>(this.Handle, "/part/normal/wcs");

            //2. Setup initial search area coordinates
            Point3D searchAreaPos1, searchAreaPos2;
            // The two points are diagonal corners of a window around the part, used for selection.
            GetSearchAreaCoordinates(ahuPartDir, ahuPartPos, out searchAreaPos1, out searchAreaPos2);

            //3. Find duct to connect
            Point3D ucsPos1 = ACADUtils.TransformByUCS(searchAreaPos1);
            Point3D ucsPos2 = ACADUtils.TransformByUCS(searchAreaPos2);
            // Selection works in the current UCS, so both corners are transformed first; an empty
            // id means no duct lay in the window.
            string id = FindDuctToConnect(ucsPos1, ucsPos2);

            //4. create joint part and validate if duct was created
            bool retry = false;
            // With an empty id this returns false and leaves retry false, so the part is kept
            // where it was placed.
            bool created = ValidateConnectingToDuct(ahuPartPos, searchAreaPos1, searchAreaPos2, ref id, ref retry);

            //5. Set ahu connection points to the duct location
            if (created)
            {
                Point3D ductStartPoint = magiComUtils.GetPartAttribute<Point3D>(id, "/part/position/wcs");
                Vector3D ductDirection = magiComUtils.GetPartAttribute<Vector3D>(id, "/part/direction/wcs");
                Point3D ductConnectionPoint1 = magiComUtils.GetPartAttribute<Point3D>(id, "/part/connection[0]/position/wcs");
                Point3D ductConnectionPoint2 = magiComUtils.GetPartAttribute<Point3D>(id, "/part/connection[1]/position/wcs");

                //6. Set component position, direction and normal to the found duct.
                Point3D newAhuPos = AlignPartWithTheDuct(id, ductConnectionPoint1, ductConnectionPoint2, false);

                //8. Create Connecting ducts to the component.
                searchAreaPos1 = newAhuPos;
                // The joint points lie one Length ahead of and behind the projected position along
                // the duct, so the gap cut is 2 × Length; for Length 500 at 0 on an X duct they
                // sit at 500 and −500.
                searchAreaPos1 += (ductDirection * this.Length);
                searchAreaPos2 = newAhuPos;
                searchAreaPos2 += (-1 * ductDirection * this.Length);

                // Create JointPart
                string jp1 = magiComUtils.CreateJointPart(id, searchAreaPos1);
                string jp1Duct1;
                string jp1Duct2;
                // Cutting at jp1 leaves a duct piece on each side of it; the second joint must go
                // on whichever piece reaches nearer to searchAreaPos2.
                magiComUtils.GetTwoConnectedParts(jp1, out jp1Duct1, out jp1Duct2);

                string closestDuct = this.FindCloserDuct(magiComUtils, searchAreaPos2, jp1Duct1, jp1Duct2);
                string jp2 = magiComUtils.CreateJointPart(closestDuct, searchAreaPos2);

                // Delete duct parts between jointparts
                this.EraseDuctBetweenJointParts(jp1, jp2);

                // Align original duct position
                AlignPartWithTheDuct(id, ductConnectionPoint1, ductConnectionPoint2, true);

                // At least two connections are needed, both BelviLixAhuConnection; otherwise
                // indexing or the cast throws.
                string conn1Handle = ((BelviLixAhuConnection)this.Connections[0]).Handle;
                string conn2Handle = ((BelviLixAhuConnection)this.Connections[1]).Handle;

                // The part has just been moved by the alignment, so connection positions are read
                // only now.
                Point3D conn1Pos = magiComUtils.GetPartAttribute<Point3D>(conn1Handle, "/part/position/wcs");
                Vector3D conn1Normal = magiComUtils.GetPartAttribute<Vector3D>(conn1Handle, "/part/normal/wcs");
                Vector3D dir = magiComUtils.GetPartAttribute<Vector3D>(conn1Handle, "/part/direction/wcs");
                
                // For the second connection its far end, connection[1], starts the new duct, while
                // the first uses its own position.
                Point3D conn2Pos = magiComUtils.GetPartAttribute<Point3D>(conn2Handle, "/part/connection[1]/position/wcs");

                // get system id of component
                string systemId = magiComUtils.GetPartAttribute<string>(jp1Duct1, "/part/serie/id");

                // Each new duct runs from a connection to whichever joint part is nearer, takes
                // the series id read from the piece beside jp1, and both use the first
                // connection's normal.
                this.CreateDuct(magiComUtils, (BelviLixAhuConnection)this.Connections[0], conn1Handle, conn1Pos, this.FindCloserDuct(magiComUtils, conn1Pos, jp1, jp2), conn1Normal, systemId);
                this.CreateDuct(magiComUtils, (BelviLixAhuConnection)this.Connections[1], conn2Handle, conn2Pos, this.FindCloserDuct(magiComUtils, conn2Pos, jp1, jp2), conn1Normal, systemId);

                // Delete jointparts
                this.EraseJointParts(jp1, jp2);

                // Set only after the joint parts are erased; Install relies on it to skip
                // restoring the height.
                insertedToDuct = true;
            }
            else if (!created)
            {
                // A failed check without a retry request falls through to true, ending Install's
                // loop with the part left unspliced.
                if (retry)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the end of each duct nearer to point, then returns the duct whose picked end is
        /// nearer, ties going to duct2. Example: point (0,0,0), duct1 ends (5,0,0) and (10,0,0)
        /// give 5, duct2 ends (−3,0,0) and (−8,0,0) give 3, so duct2 is returned.
        /// </summary>
        private string FindCloserDuct(MagiComUtils magiComUtils, Point3D point, string duct1, string duct2)
        {
            Point3D duct1End1Pos = magiComUtils.GetPartAttribute<Point3D>(duct1, "/part/connection[0]/position/wcs");
            Point3D duct1End2Pos = magiComUtils.GetPartAttribute<Point3D>(duct1, "/part/connection[1]/position/wcs");
            Vector3D diffVector1 = new Vector3D(point.X - duct1End1Pos.X, point.Y - duct1End1Pos.Y, point.Z - duct1End1Pos.Z);
            Vector3D diffVector2 = new Vector3D(point.X - duct1End2Pos.X, point.Y - duct1End2Pos.Y, point.Z - duct1End2Pos.Z);
            Point3D pos1;
            if (diffVector1.Length < diffVector2.Length)
            {
                pos1 = duct1End1Pos;
            }
            else
            {
                pos1 = duct1End2Pos;
            }

            Point3D duct2End1Pos = magiComUtils.GetPartAttribute<Point3D>(duct2, "/part/connection[0]/position/wcs");
            Point3D duct2End2Pos = magiComUtils.GetPartAttribute<Point3D>(duct2, "/part/connection[1]/position/wcs");
            Vector3D diffVector3 = new Vector3D(point.X - duct2End1Pos.X, point.Y - duct2End1Pos.Y, point.Z - duct2End1Pos.Z);
            Vector3D diffVector4 = new Vector3D(point.X - duct2End2Pos.X, point.Y - duct2End2Pos.Y, point.Z - duct2End2Pos.Z);
            Point3D pos2;
            if (diffVector3.Length < diffVector4.Length)
            {
                pos2 = duct2End1Pos;
            }
            else
            {
                pos2 = duct2End2Pos;
            }

            Vector3D diffVector5 = new Vector3D(point.X - pos1.X, point.Y - pos1.Y, point.Z - pos1.Z);
            Vector3D diffVector6 = new Vector3D(point.X - pos2.X, point.Y - pos2.Y, point.Z - pos2.Z);

            if (diffVector5.Length < diffVector6.Length)
            {
                return duct1;
            }
            else
            {
                return duct2;
            }
        }

        /// <summary>
        /// pos1 starts Length behind the position and pos2 Length ahead along the component
        /// direction; each is then shifted by Width sideways within the view, in opposite senses,
        /// so the two form diagonal corners of a window 2 × Length long.
        /// </summary>
        private void GetSearchAreaCoordinates(Vector3D componentDir, Point3D componentPos, out Point3D pos1, out Point3D pos2)
        {
            Vector3D viewPortDir = ACADUtils.GetViewPortViewDirection();

            Vector3D normWrtViewPort;
            SearchAreaAxis axis;
            #region Find normal with respect to viewport direction
            // Exact vector equality is used, so only views straight along Y or X take the first
            // two branches; every other view, oblique ones included, falls to the last.
            if (viewPortDir.Equals(new Vector3D(0, -1, 0)) || viewPortDir.Equals(new Vector3D(0, 1, 0)))
            {
                normWrtViewPort = new Vector3D(0, 1, 0);
                axis = SearchAreaAxis.SearchAreaAxisXZ;
            } 
            else if (viewPortDir.Equals(new Vector3D(1, 0, 0)) || viewPortDir.Equals(new Vector3D(-1, 0, 0)))
            {
                // For views along X the component direction is turned 90° about Z before the
                // window is built.
                componentDir = ACADUtils.RotateVector(componentDir, ToRadians(90), new Vector3D(0, 0, 1));
                normWrtViewPort = new Vector3D(1, 0, 0);
                axis = SearchAreaAxis.SearchAreaAxisXZ;
            } 
            else
            {
                normWrtViewPort = new Vector3D(0, 0, 1);
                axis = SearchAreaAxis.SearchAreaAxisXY;
            }
            #endregion

            // Example: position (0,0,0), direction (1,0,0) and Length 2 give pos1 (−2,0,0) and
            // pos2 (2,0,0) before the sideways shift.
            Vector3D newDir = componentDir * this.Length;
            pos1 = componentPos;
            pos1.X += -1 * newDir.X;
            pos1.Y += -1 * newDir.Y;
            pos1.Z += -1 * newDir.Z;

            pos2 = componentPos;
            pos2.X += newDir.X;
            pos2.Y += newDir.Y;
            pos2.Z += newDir.Z;

            //Rotate vector 90 degrees
            Vector3D vecToMove = ACADUtils.RotateVector(newDir, ToRadians(90), viewPortDir);
            // Normalizing first makes the sideways shift exactly Width, whatever Length is.
            vecToMove.Normalize();
            vecToMove *= this.Width;

            // Adjust positions by vector
            pos1 = ACADUtils.MovePointByVector(pos1, vecToMove);

            // Rotating by −90° shifts pos2 to the side opposite pos1.
            vecToMove = ACADUtils.RotateVector(newDir, ToRadians(-90), viewPortDir);
            vecToMove.Normalize();
            vecToMove *= this.Width;
            pos2 = ACADUtils.MovePointByVector(pos2, vecToMove);
        }

        /// <summary>
        /// Round or rectangular is decided by Connections[0], while the diameter, or width and
        /// height, come from the connection passed in.
        /// </summary>
        private void CreateDuct(MagiComUtils magiComUtils, BelviLixAhuConnection connection, string connHandle, Point3D connPoint, string jointPartHandle, Vector3D normal, string idSeries)
        {
            if(this.Connections[0].IsCircular())
            {
                magiComUtils.CreateDuct(connHandle, connPoint, jointPartHandle, null, connection.SystemID,
                    0, normal, idSeries, true, connection.Diameter, 0.0, 0.0, false);
            }
            else
            {
                magiComUtils.CreateDuct(connHandle, connPoint, jointPartHandle, null, connection.SystemID,
                    0, normal, idSeries, false, connection.Width, connection.Height, 0.0, false);
            }
        }

        // Align part to the duct
        private Point3D AlignPartWithTheDuct(string ductHandle, Point3D connectionPoint1Duct, Point3D connectionPoint2Duct, bool movePart = true)
        {
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();

            // Projects the part onto the duct: its current position is shifted by the negated
            // offset that GetDistanceFromLineVector gives against the line through the two duct
            // connection points. With movePart false only this point is returned and nothing
            // moves.
            Point3D ahuPartPos = magiComUtils.GetPartAttribute<Point3D>(this.Handle, "/part/position/wcs");
            Point3D ductPos = magiComUtils.GetPartAttribute<Point3D>(ductHandle, "/part/position/wcs");
            Vector3D ductDir = magiComUtils.GetPartAttribute<Vector3D>(ductHandle, "/part/direction/wcs");
            Vector3D ductNormal = magiComUtils.GetPartAttribute<Vector3D>(ductHandle, "/part/normal/wcs");
            
            Point3D newPos = ahuPartPos;
            
            #region Align Part into the Duct
            Vector3D diff = ACADUtils.GetDistanceFromLineVector(newPos, connectionPoint1Duct, connectionPoint2Duct);
            newPos += -1 * diff;
            
            // With movePart set the part moves twice: first to the projected point, turned to the
            // duct direction and normal, then by the offset between its new position and the line
            // through its first connection's two ends.
            if (movePart)
            {
                magiComUtils.MovePart(new AcadHandlesList(this.Handle), ahuPartPos, this.Direction, this.Normal, newPos, ductDir, ductNormal);
                Point3D newPos2 = magiComUtils.GetPartAttribute<Point3D>(this.Handle, "/part/position/wcs");
                Vector3D newDir = magiComUtils.GetPartAttribute<Vector3D>(this.Handle, "/part/direction/wcs");
                Vector3D newNormal = magiComUtils.GetPartAttribute<Vector3D>(this.Handle, "/part/normal/wcs");

                Point3D connPos = magiComUtils.GetPartAttribute<Point3D>(((BelviLixAhuConnection)this.Connections[0]).Handle, "/part/position/wcs");
                Point3D connPoint2Pos = magiComUtils.GetPartAttribute<Point3D>(((BelviLixAhuConnection)this.Connections[0]).Handle, "/part/connection[1]/position/wcs");
                Vector3D connDir = magiComUtils.GetPartAttribute<Vector3D>(((BelviLixAhuConnection)this.Connections[0]).Handle, "/part/direction/wcs");
                Vector3D diffConn = ACADUtils.GetDistanceFromLineVector(newPos2, connPos, connPoint2Pos);
                newPos += diffConn;
                magiComUtils.MovePart(new AcadHandlesList(this.Handle), newPos2, newDir, newNormal, newPos, newDir, newNormal);
            }

            #endregion

            // Without movePart this is the projected point; with it, the point after the second
            // correction.
            return newPos;
        }

        /// <summary>
        /// Returns true only when ductHandle is non-empty, its size matches the first connection
        /// and the part has room on the duct. retry is set only when a dialog is shown, and is true
        /// only if the user answered Yes.
        /// </summary>
        private bool ValidateConnectingToDuct(Point3D partPos, Point3D searchAreaPos1, Point3D searchAreaPos2, ref string ductHandle, ref bool retry)
        {
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            if(ductHandle == string.Empty)
            {
                return false;
            }

            // Determine if duct dimensions match to the component connections.
            string shapeName = magiComUtils.GetPartAttribute<string>(ductHandle, "/part/shape/name");
            // Sizes are compared with exact equality against Connections[0], so 400 against
            // 400.0001 is a mismatch. Any shape name other than rect is treated as round.
            if (shapeName == "rect")
            {
                double width = magiComUtils.GetPartAttribute<double>(ductHandle, "/part/width");
                double height = magiComUtils.GetPartAttribute<double>(ductHandle, "/part/height");
                if (width != this.Connections[0].Width || height != this.Connections[0].Height)
                {
                    MessageBoxResult result = MessageBox.Show("Component couldn't be connected to the duct, \r\n Size of the duct does not match to the size of the component's connections. \r\n Would you like to reposition the component?", this.CustomerData.GetApplicationNameVersion(), MessageBoxButton.YesNo);
                    retry = (result == MessageBoxResult.Yes);
                    return false; 
                }
            }
            else
            {
                double diameter = magiComUtils.GetPartAttribute<double>(ductHandle, "/part/diameter");
                if(diameter != this.Connections[0].Diameter)
                {
                    MessageBoxResult result = MessageBox.Show("Component couldn't be connected to the duct, \r\n Size of the duct does not match to the size of the component's connections. \r\n Would you like to reposition the component?", this.CustomerData.GetApplicationNameVersion(), MessageBoxButton.YesNo);
                    retry = (result == MessageBoxResult.Yes);
                    return false;  
                }
            }


            // ValidateComponentPosition
            return this.ValidateComponentPosition(partPos, ductHandle, magiComUtils, searchAreaPos1, searchAreaPos2, ref retry);
        }

        /// <summary>
        /// Returns false, after asking whether to reposition, when the duct cannot hold one Length
        /// of room on each side of the aligned position; otherwise true.
        /// </summary>
        private bool ValidateComponentPosition(Point3D partPos, string ductHandle, MagiComUtils magiComUtils, Point3D searchAreaPos1, Point3D searchAreaPos2, ref bool retry)
        {
            Point3D ductStart = magiComUtils.GetPartAttribute<Point3D>(ductHandle, "/part/startpoint/wcs");
            Point3D ductEnd = magiComUtils.GetPartAttribute<Point3D>(ductHandle, "/part/endpoint/wcs");
            Vector3D dir = magiComUtils.GetPartAttribute<Vector3D>(ductHandle, "/part/direction/wcs");
            Vector3D norm = magiComUtils.GetPartAttribute<Vector3D>(ductHandle, "/part/normal/wcs");

            Vector3D ahuPartDir = magiComUtils.GetPartAttribute<Vector3D>(this.Handle, "/part/direction/wcs");

            //2. Set differing axis.
            if (searchAreaPos1.Z == searchAreaPos2.Z)
            {
                partPos.Z = ductStart.Z;
            }
            else if (searchAreaPos1.X == searchAreaPos2.X)
            {
                partPos.X = ductStart.X;
            }
            else if (searchAreaPos1.Y == searchAreaPos2.Y)
            {
                partPos.Y = ductStart.Y;
            }

            // 3. Align component
            Point3D duct1 = magiComUtils.GetPartAttribute<Point3D>(ductHandle, "/part/connection[0]/position/wcs");
            Point3D duct2 = magiComUtils.GetPartAttribute<Point3D>(ductHandle, "/part/connection[1]/position/wcs");
            // partPos is replaced by the part's position projected onto the line through the
            // duct's connection points.
            partPos = AlignPartWithTheDuct(ductHandle, duct1, duct2, false);

            // 4. Detect if duct is too short
            // These points are where the joint parts will go; both must fall strictly inside the
            // duct segment.
            Point3D ductSearchAreaEnd1 = partPos + (dir * this.Length);
            Point3D ductSearchAreaEnd2 = partPos + ((dir * -1) * this.Length);

            // Check if component is connected too near to the jointpart
            Vector3D ductEndToStart = new Vector3D(ductStart.X - ductEnd.X, ductStart.Y - ductEnd.Y, ductStart.Z - ductEnd.Z);
            Vector3D ductStartToSearchArea1 = new Vector3D(ductStart.X - ductSearchAreaEnd1.X, ductStart.Y - ductSearchAreaEnd1.Y, ductStart.Z - ductSearchAreaEnd1.Z);
            Vector3D ductEndToSearchArea1 = new Vector3D(ductSearchAreaEnd1.X - ductEnd.X, ductSearchAreaEnd1.Y - ductEnd.Y, ductSearchAreaEnd1.Z - ductEnd.Z);
            Vector3D ductStartToSearchArea2 = new Vector3D(ductStart.X - ductSearchAreaEnd2.X, ductStart.Y - ductSearchAreaEnd2.Y, ductStart.Z - ductSearchAreaEnd2.Z);
            Vector3D ductEndToSearchArea2 = new Vector3D(ductSearchAreaEnd2.X - ductEnd.X, ductSearchAreaEnd2.Y - ductEnd.Y, ductSearchAreaEnd2.Z - ductEnd.Z);

            // A point passes only if it is closer than the duct length to both start and end.
            // Example: duct (0,0,0) to (10,0,0), part at (3,0,0), Length 2: the points at 5 and 1
            // are 5, 5 and 1, 9 away, all below 10, so it passes; with the part at (1,0,0) the
            // point at −1 is 11 from the end and fails.
            if (ductStartToSearchArea1.Length >= ductEndToStart.Length || ductEndToSearchArea1.Length >= ductEndToStart.Length
                || ductStartToSearchArea2.Length >= ductEndToStart.Length || ductEndToSearchArea2.Length >= ductEndToStart.Length)
            {
                MessageBoxResult result = MessageBox.Show("the duct is too short to be connected to, or the point you showed is too close to the end of the duct. \r\n Would you like to reposition the component?", this.CustomerData.GetApplicationNameVersion(), MessageBoxButton.YesNo);
                retry = (result == MessageBoxResult.Yes);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Erases the duct piece shared by both joint parts, the one between them. jp1's first
        /// piece is checked before its second; if neither matches, ErasePart gets an empty list.
        /// </summary>
        private void EraseDuctBetweenJointParts(string jointPartHandle, string jointPartHandle2)
        {
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();

            // End parts near to the jointparts
            string handle;
            string handle2;
            magiComUtils.GetTwoConnectedParts(jointPartHandle, out handle, out handle2);

            string jp2handle;
            string jp2handle2;
            magiComUtils.GetTwoConnectedParts(jointPartHandle2, out jp2handle, out jp2handle2);

            // find equal duct
            AcadHandlesList erasePartHandleList = new AcadHandlesList();
            if (handle == jp2handle || handle == jp2handle2)
            {
                erasePartHandleList.Add(handle);
            }
            else if (handle2 == jp2handle || handle2 == jp2handle2)
            {
                erasePartHandleList.Add(handle2);
            }
            magiComUtils.ErasePart(erasePartHandleList);
        }

        /// <summary>
        /// Both joint parts go in one call, after the connecting ducts have been attached to them.
        /// </summary>
        private void EraseJointParts(string jointPartHandle, string jointPartHandle2)
        {
            AcadHandlesList eraseAcadHandleList = new AcadHandlesList();
            eraseAcadHandleList.Add(jointPartHandle);
            eraseAcadHandleList.Add(jointPartHandle2);
            MagiComUtils.GetMagiComUtilsInstance().ErasePart(eraseAcadHandleList);
        }

        /// <summary>
        /// Returns the first selected handle whose type name is Duct, compared ignoring case, or an
        /// empty string when nothing is selected or no duct is among the selection.
        /// </summary>
        private string FindDuctToConnect(Point3D pos1, Point3D pos2)
        {
            string selectedHandles = string.Empty;
            string ductHandle = string.Empty;
            selectedHandles = MagiComUtils.GetMagiComUtilsInstance().SelectPart(pos1.X, pos1.Y, pos1.Z, pos2.X, pos2.Y, pos2.Z, string.Empty);

            if (string.IsNullOrEmpty(selectedHandles))
                return string.Empty;

            // The selection comes back as one space-separated string; empty entries from repeated
            // spaces are skipped below.
            string[] handles = selectedHandles.Split(' ');
            foreach (string newHandle in handles)
            {
                if (newHandle != string.Empty)
                {
                    string partType = MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<string>(newHandle, "/part/type/name");
                    if (partType.Equals("Duct", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ductHandle = newHandle;
                        break;
                    }
                }
            }
            return ductHandle;
        }

        /// <summary>
        /// The constructor and the OnDeserializing hook both call InitializeProperties, because the
        /// data contract serializer does not run constructors.
        /// </summary>
        public BelviLixAhuComponent()
        {
            this.InitializeProperties();
        }

        /// <summary>
        /// When set, Install writes it to the part under ParentAhuAttributeName.
        /// </summary>
        public string ParentHandle { get; set; }

        /// <summary>
        /// new hides the base method of the same name; the result is the base list with this type
        /// added.
        /// </summary>
        public static new List<Type> GetKnownTypes()
        {
            List<Type> knownTypes = BaseBelviLixAhu.GetKnownTypes();
            knownTypes.Add(typeof(BelviLixAhuComponent));
            return knownTypes;
        }

        /// <summary>
        /// Serializes the whole object to JSON; CreateAhu reverses it.
        /// </summary>
        public override string GetAhu()
        {
            return JSonSerializeUtils.SerializeObject<BelviLixAhuComponent>(this);
        }

        internal static BelviLixAhuComponent CreateAhu(string obj_data)
        {
            return JSonSerializeUtils.DeserializeObject<BelviLixAhuComponent>(obj_data);
        }

        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            this.InitializeProperties();
        }

        /// <summary>
        /// MagiPartType defaults to BelviLix Component; with CustomerData present a customer named
        /// X gives X Component. IsComponent is always set true.
        /// </summary>
        private void InitializeProperties()
        {
            this.MagiPartType = "BelviLix Component";
            if (this.CustomerData != null)
            {
                this.MagiPartType = string.Format("{0} Component", this.CustomerData.Customer);
            }
            this.IsComponent = true;
        }

        /// <summary>
        /// Tells which plane the search window lies in; chosen in GetSearchAreaCoordinates from the
        /// view direction.
        /// </summary>
        protected enum SearchAreaAxis
        {
            SearchAreaAxisXY = 1,
            SearchAreaAxisXZ = 2,
        }
    }
}
