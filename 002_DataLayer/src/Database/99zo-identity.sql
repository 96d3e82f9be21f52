-- 99zo-identity.sql: the identity table of the composite (contact and employee) user store, Bradalin_CompositeContract_Identity,
-- with the columns the sign-in code names on it (AuthenticationSaaS GetIdentityLoginListQuery). The tenant keeps its users in
-- Profile: without rows in Bradalin_CompositeContract_Mapping the store does not exist for the program (IdentityStore
-- BuildIdentityStoreCacheEntry), so the table stays empty. The minimum password age still reads a password date from it
-- (CheckForMinimumPasswordAgeCondition, when the password history has none): no row, no date, and the change is allowed,
-- so a user who never changed the password gets the reset mail.
CREATE TABLE bradalin_compositecontract_identity (
    recid citext PRIMARY KEY,
    id citext,
    compositetype citext,
    loginid citext,
    password citext,
    internalpwddatetime timestamp,
    tempinternalauthpassword citext,
    temppwddatetime timestamp,
    passwordexpiration boolean,
    isinternal boolean,
    isimported boolean,
    isdisabled boolean,
    lastexternalloginid citext,
    locktype citext,
    lockdate timestamp,
    loginattemptcount integer
);
