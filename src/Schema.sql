-- Site-user tokens and the stored procedures that SiteUserToken calls (PostgreSQL).
-- The parameter names are those of the SqlParameters, without '@'.
CREATE TABLE IF NOT EXISTS wsdm_token (
    id serial PRIMARY KEY,
    user_id integer NOT NULL,
    token_value varchar(64) NOT NULL UNIQUE,
    valid boolean NOT NULL,
    date_created timestamp NOT NULL DEFAULT now()
);

CREATE OR REPLACE FUNCTION udsp_WSDM_InsertToken("UserId" text, "TokenValue" text, "Valid" boolean) RETURNS void AS $$
    INSERT INTO wsdm_token (user_id, token_value, valid) VALUES ("UserId"::integer, "TokenValue", "Valid");
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION udsp_WSDM_GetUserIdByToken("TokenValue" text) RETURNS integer AS $$
    SELECT user_id FROM wsdm_token WHERE token_value = "TokenValue" AND valid;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION udsp_WSDM_RevokeTokens("UserId" text) RETURNS void AS $$
    UPDATE wsdm_token SET valid = false WHERE user_id = "UserId"::integer;
$$ LANGUAGE sql;
